/*
 * Holds an editable copy of the application settings for a settings view, exposed as observable
 * properties and generated commands. LoadAsync reads the settings from the settings service into
 * the properties, and SaveAsync copies them into a new SettingsDto and passes it back to the
 * service. Theme and Language take effect at once through their change hooks, without waiting for
 * a save. Reset asks for confirmation, resets through the service, then reloads, so the properties
 * and the live theme and language follow the stored defaults. Folder pickers fill the two
 * directory properties.
 */
using System;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Constants;
using MelmeVel.Core.Enums;

namespace MelmeVel.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly IThemeService _themeService;
    private readonly ILocalizationService _localizationService;
    private readonly IDialogService _dialogService;

    public SettingsViewModel(ISettingsService settingsService, IThemeService themeService,
        ILocalizationService localizationService, IDialogService dialogService)
    {
        _settingsService = settingsService;
        _themeService = themeService;
        _localizationService = localizationService;
        _dialogService = dialogService;
    }

    [ObservableProperty]
    private ThemeMode _theme;

    /// <summary>
    /// The initializer writes the backing field directly, so the language hook does not run for
    /// this default. Only later assignments through the Language property call it.
    /// </summary>
    [ObservableProperty]
    private AppLanguage _language = AppLanguage.Turkish;

    [ObservableProperty]
    private string _editorFontFamily = "Consolas";

    [ObservableProperty]
    private double _editorFontSize = 13;

    [ObservableProperty]
    private bool _enableAutoComplete = true;

    [ObservableProperty]
    private int _defaultRowLimit = AppConstants.DefaultQueryLimit;

    [ObservableProperty]
    private bool _confirmDestructiveStatements = true;

    [ObservableProperty]
    private bool _checkForUpdatesAutomatically = true;

    [ObservableProperty]
    private UpdateChannel _updateChannel;

    [ObservableProperty]
    private bool _allowTelemetry;

    [ObservableProperty]
    private bool _restoreSessionOnStartup = true;

    [ObservableProperty]
    private string _defaultExportDirectory;

    [ObservableProperty]
    private string _defaultBackupDirectory;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// The generated setters call these hooks only when the new value differs from the old one.
    /// LoadAsync and reset therefore reapply theme or language only when the stored value changes,
    /// and neither needs a save to take effect.
    /// </summary>
    partial void OnThemeChanged(ThemeMode value) => _themeService.ApplyTheme(value);

    partial void OnLanguageChanged(AppLanguage value) => _localizationService.SetLanguage(value);

    [RelayCommand]
    public async Task LoadAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so the property assignments below
        // raise their change notifications there.
        var settings = await _settingsService.GetSettingsAsync().ConfigureAwait(true);
        Theme = settings.Theme;
        Language = settings.Language;
        EditorFontFamily = settings.EditorFontFamily;
        EditorFontSize = settings.EditorFontSize;
        EnableAutoComplete = settings.EnableAutoComplete;
        DefaultRowLimit = settings.DefaultRowLimit;
        ConfirmDestructiveStatements = settings.ConfirmDestructiveStatements;
        CheckForUpdatesAutomatically = settings.CheckForUpdatesAutomatically;
        UpdateChannel = settings.UpdateChannel;
        AllowTelemetry = settings.AllowTelemetry;
        RestoreSessionOnStartup = settings.RestoreSessionOnStartup;
        DefaultExportDirectory = settings.DefaultExportDirectory;
        DefaultBackupDirectory = settings.DefaultBackupDirectory;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The finally block clears IsBusy whether saving succeeds or throws.
        IsBusy = true;
        try
        {
            var settings = new SettingsDto
            {
                Theme = Theme,
                Language = Language,
                EditorFontFamily = EditorFontFamily,
                EditorFontSize = EditorFontSize,
                EnableAutoComplete = EnableAutoComplete,
                DefaultRowLimit = DefaultRowLimit,
                ConfirmDestructiveStatements = ConfirmDestructiveStatements,
                CheckForUpdatesAutomatically = CheckForUpdatesAutomatically,
                UpdateChannel = UpdateChannel,
                AllowTelemetry = AllowTelemetry,
                RestoreSessionOnStartup = RestoreSessionOnStartup,
                DefaultExportDirectory = DefaultExportDirectory,
                DefaultBackupDirectory = DefaultBackupDirectory
            };
            await _settingsService.SaveSettingsAsync(settings).ConfigureAwait(true);
            StatusMessage = "Settings saved.";
        }
        catch (Exception ex)
        {
            // Any exception from the service becomes a status message instead of propagating out
            // of the command.
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ResetToDefaultsAsync()
    {
        // Declining the confirmation returns before anything is reset or reloaded.
        if (!await _dialogService.ConfirmAsync("Reset settings", "Reset all settings to their default values?").ConfigureAwait(true))
        {
            return;
        }
        await _settingsService.ResetToDefaultsAsync().ConfigureAwait(true);
        // Reloading pushes the reset values into the properties, which also reapplies theme and
        // language through their change hooks.
        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task BrowseExportDirectoryAsync()
    {
        var path = await _dialogService.ShowFolderPickerDialogAsync("Select default export directory").ConfigureAwait(true);
        // A null or empty result, as from a cancelled picker, leaves the current export directory
        // unchanged.
        if (!string.IsNullOrEmpty(path))
        {
            DefaultExportDirectory = path;
        }
    }

    [RelayCommand]
    private async Task BrowseBackupDirectoryAsync()
    {
        var path = await _dialogService.ShowFolderPickerDialogAsync("Select default backup directory").ConfigureAwait(true);
        // Same rule as the export picker: a null or empty path keeps the current backup directory.
        if (!string.IsNullOrEmpty(path))
        {
            DefaultBackupDirectory = path;
        }
    }
}
