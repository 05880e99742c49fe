using MelmeVel.App.Services;
using MelmeVel.App.ViewModels;
using MelmeVel.App.ViewModels.ObjectEditors;
using MelmeVel.App.ViewModels.Tree;
using MelmeVel.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVel.App.DependencyInjection;

public static class AppServiceCollectionExtensions
{
    /// <summary>
    /// Registers the windows, view models and WPF-side services. The main window, its view model,
    /// the object tree and the session live for the whole run; every dialog and tab gets a new view
    /// model each time it opens.
    /// </summary>
    public static IServiceCollection AddMelmeVelApp(this IServiceCollection services)
    {
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<ISessionService, InMemorySessionService>();
        services.AddSingleton<TableDataWindowService>();
        services.AddSingleton<UserManagementWindowService>();

        // App.xaml shuts down only explicitly: the master password dialog can be the first window,
        // and its closing must not end the program. Closing the main window does.
        services.AddSingleton(sp =>
        {
            var window = new MainWindow(sp.GetRequiredService<MainViewModel>());
            window.Closed += (_, _) => System.Windows.Application.Current.Shutdown();
            return window;
        });
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<ObjectTreeViewModel>();

        services.AddTransient<ConnectionManagerViewModel>();
        services.AddTransient<ConnectionEditorViewModel>();
        services.AddTransient<SqlEditorViewModel>();
        services.AddTransient<DatabaseObjectBrowserViewModel>();
        services.AddTransient<DataEditorViewModel>();
        services.AddTransient<TableDesignerViewModel>();
        services.AddTransient<UserManagementViewModel>();
        services.AddTransient<UserEditorViewModel>();
        services.AddTransient<BackupViewModel>();
        services.AddTransient<RestoreViewModel>();
        services.AddTransient<SchemaCompareViewModel>();
        services.AddTransient<ServerMonitorViewModel>();
        services.AddTransient<GlobalSearchViewModel>();
        services.AddTransient<QueryBuilderViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ViewEditorViewModel>();
        services.AddTransient<RoutineEditorViewModel>();
        services.AddTransient<TriggerEditorViewModel>();
        services.AddTransient<EventEditorViewModel>();
        return services;
    }
}
