/*
 * Starts and stops the WPF application around a generic host. OnStartup registers crash handlers
 * and per-window theming, then takes a named mutex so a second copy exits. It then builds and
 * starts the host, sets up logging, prepares the database and applies settings, and finally passes
 * the master password gate before showing the main window. A second copy, an initialization error
 * or a refused password shuts down instead, with exit code -1 only for an initialization error.
 * Later service lookups go through Services, which throws until _host is assigned. OnExit stops
 * the host, flushes the log, disposes the theme helper and releases the mutex.
 */
using System.Windows;
using MelmeVel.Application.DependencyInjection;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Constants;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Interfaces;
using MelmeVel.App.DependencyInjection;
using MelmeVel.App.Helpers;
using MelmeVel.Infrastructure.DependencyInjection;
using MelmeVel.Infrastructure.Logging;
using MelmeVel.Infrastructure.Persistence;
using MelmeVel.Infrastructure.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace MelmeVel.App;

/// <summary>
/// WPF application entry point. Owns the generic host, the service provider, the
/// startup sequence (single-instance, database prepare, settings/theme apply, master
/// password gate, main window) and the application-wide exception handlers.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Every copy of the program opens a mutex under this same name, so a second copy finds the one
    /// the first created.
    /// </summary>
    private const string MutexName = "BribeFen.MelmeVel.SingleInstance";

    /// <summary>
    /// Null when this process did not create the mutex, so OnExit releases it only in the copy that
    /// owns it.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// Assigned in OnStartup only after the single-instance check passes; a second copy leaves it
    /// null, and OnExit then skips the host shutdown.
    /// </summary>
    private IHost? _host;

    /// <summary>The application service provider. Available once the host has started.</summary>
    public IServiceProvider Services => _host?.Services
        ?? throw new InvalidOperationException("The host has not been started yet.");

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Registered first so that failures anywhere in the rest of startup reach these handlers.
        RegisterGlobalExceptionHandlers();
        WindowThemeHelper.Initialize();

        // A class handler for Loaded on every Window applies the current theme to each window as
        // it loads, including dialogs opened later such as the master password dialog.
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(static (sender, _) =>
            {
                if (sender is Window window)
                {
                    WindowThemeHelper.ApplyThemeToWindow(window, WindowThemeHelper.IsDarkThemeActive);
                }
            }));

        // A second copy shows a notice and exits before the host is built, so it never runs the
        // database preparation.
        if (!AcquireSingleInstanceLock())
        {
            System.Windows.MessageBox.Show(
                "GalletiaDB Studio is already running.",
                AppConstants.AppName,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        _host = BuildHost();
        // ConfigureAwait(true) here and below keeps each continuation on the UI thread, which the
        // message boxes and windows need.
        await _host.StartAsync().ConfigureAwait(true);

        try
        {
            // Errors from logging setup, migration or settings are shown in a message box and end
            // the process with exit code -1.
            await InitializeAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"GalletiaDB Studio failed to start:\n\n{ex.Message}",
                "Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(-1);
            return;
        }

        // A refused or cancelled password dialog exits with the normal code, before the main
        // window or its view model is created.
        if (!await PassMasterPasswordGateAsync().ConfigureAwait(true))
        {
            Shutdown();
            return;
        }

        // The window comes from the container, so its MainViewModel is injected.
        var window = Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // Waited for here: the process ends when OnExit returns.
            _host.StopAsync().GetAwaiter().GetResult();
            _host.Dispose();
        }

        // Flushed after the host has stopped, so log lines written during shutdown are kept.
        Log.CloseAndFlush();
        WindowThemeHelper.Dispose();
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    private bool AcquireSingleInstanceLock()
    {
        // initiallyOwned asks for ownership, but ownership is granted only when createdNew is
        // true; an existing mutex means another instance holds it.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            // Disposed without release because this thread never owned it.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }

        return createdNew;
    }

    private static IHost BuildHost()
    {
        // AppContext.BaseDirectory is the executable's folder, so appsettings.json is found there
        // whatever the working directory is; the file is optional, so a missing one leaves only
        // the default builder's sources.
        string basePath = AppContext.BaseDirectory;

        return Host.CreateDefaultBuilder()
            .UseContentRoot(basePath)
            .ConfigureAppConfiguration((_, configBuilder) =>
            {
                configBuilder.SetBasePath(basePath);
                configBuilder.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);
            })
            .ConfigureServices((context, services) =>
            {
                // Each layer registers its own services; the first two also receive the
                // configuration.
                services.AddApplication(context.Configuration);
                services.AddInfrastructure(context.Configuration);
                services.AddMelmeVelApp();
            })
            .ConfigureLogging((_, logging) =>
            {
                // The Serilog logger is configured explicitly in InitializeAsync once the
                // host has resolved IPathService; we just clear default providers so we
                // don't double-log to the console before that.
                logging.ClearProviders();
            })
            .Build();
    }

    private async Task InitializeAsync()
    {
        // The logger is built only now because it needs IPathService from the running host; Debug
        // is the minimum level.
        Serilog.Log.Logger = SerilogBootstrap.CreateLogger(
            Services.GetRequiredService<IPathService>(),
            Serilog.Events.LogEventLevel.Debug);

        var loggerFactory = Services.GetRequiredService<ILoggerFactory>();
        // Adding Serilog as a provider routes ILogger<T> output from services into Serilog;
        // dispose: false leaves closing the logger to Log.CloseAndFlush in OnExit.
        loggerFactory.AddProvider(new Serilog.Extensions.Logging.SerilogLoggerProvider(Serilog.Log.Logger, dispose: false));

        Serilog.Log.Information("GalletiaDB Studio starting up (v{Version}).", typeof(App).Assembly.GetName().Version);

        var migrator = Services.GetRequiredService<DatabaseMigrator>();
        // The database is prepared before settings are read, and a failure here stops startup
        // through the catch in OnStartup.
        await migrator.EnsureDatabaseReadyAsync().ConfigureAwait(true);

        await ApplySettingsAsync().ConfigureAwait(true);
    }

    private async Task ApplySettingsAsync()
    {
        var settingsService = Services.GetRequiredService<ISettingsService>();
        var settings = await settingsService.GetSettingsAsync().ConfigureAwait(true);

        // Only the Dark theme is available.
        if (settings.Theme != MelmeVel.Core.Enums.ThemeMode.Dark)
        {
            settings.Theme = MelmeVel.Core.Enums.ThemeMode.Dark;
            try { await settingsService.SaveSettingsAsync(settings).ConfigureAwait(true); }
            catch { /* non-fatal: the dark theme is applied below regardless */ }
        }

        // Dark is applied unconditionally, so the stored theme only affects what gets saved.
        Services.GetRequiredService<IThemeService>().ApplyTheme(MelmeVel.Core.Enums.ThemeMode.Dark);
        // The language is taken from the stored settings unchanged.
        Services.GetRequiredService<ILocalizationService>().SetLanguage(settings.Language);
    }

    private async Task<bool> PassMasterPasswordGateAsync()
    {
        var masterPasswordService = Services.GetRequiredService<MasterPasswordService>();

        // With no master password set, the gate passes without showing a dialog.
        if (!await masterPasswordService.IsMasterPasswordSetAsync().ConfigureAwait(true))
        {
            return true;
        }

        var dialog = new Views.Dialogs.MasterPasswordDialog(masterPasswordService);
        // ShowDialog returns bool?, and only an explicit true passes; closing the dialog (false or
        // null) counts as a refusal.
        return dialog.ShowDialog() == true;
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // This covers three sources: exceptions on the WPF dispatcher, exceptions that reach the
        // AppDomain from any thread, and faulted tasks whose exceptions were never read.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LogUnhandledException(e.Exception, "UI thread");
        System.Windows.MessageBox.Show(
            $"An unexpected error occurred:\n\n{e.Exception.Message}\n\nThe application will attempt to continue running.",
            "GalletiaDB Studio - Unexpected Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking it handled keeps the application running after the message, as the message text
        // says.
        e.Handled = true;
    }

    private void OnAppDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed object, so a non-Exception value is skipped; this handler only
        // logs and cannot keep the process from ending.
        if (e.ExceptionObject is Exception ex)
        {
            LogUnhandledException(ex, "AppDomain");
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LogUnhandledException(e.Exception, "unobserved task");
        // SetObserved marks the exception as seen, so the runtime's unobserved-task policy does
        // not act on it.
        e.SetObserved();
    }

    private static void LogUnhandledException(Exception exception, string origin)
    {
        // Serilog may not be configured yet very early in startup; swallow secondary failures.
        try { Serilog.Log.Error(exception, "Unhandled exception from {Origin}.", origin); }
        catch (Exception) { }
    }
}
