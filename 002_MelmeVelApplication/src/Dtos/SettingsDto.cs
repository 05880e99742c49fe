/*
 * User settings read and written through ISettingsService; the defaults include Turkish, Consolas
 * at size 13, autocomplete, confirming destructive statements, and telemetry off.
 */
using MelmeVel.Core.Constants;
using MelmeVel.Core.Enums;

namespace MelmeVel.Application.Dtos;

public sealed class SettingsDto
{
    public ThemeMode Theme { get; set; }

    public AppLanguage Language { get; set; } = AppLanguage.Turkish;

    public string EditorFontFamily { get; set; } = "Consolas";

    public double EditorFontSize { get; set; } = 13.0;

    public bool EnableAutoComplete { get; set; } = true;

    /// <summary>
    /// Uses the same AppConstants.DefaultQueryLimit as QueryRequestDto.MaxRows, so both start at
    /// the same limit.
    /// </summary>
    public int DefaultRowLimit { get; set; } = AppConstants.DefaultQueryLimit;

    public bool ConfirmDestructiveStatements { get; set; } = true;

    public bool CheckForUpdatesAutomatically { get; set; } = true;

    public UpdateChannel UpdateChannel { get; set; }

    public bool RestoreSessionOnStartup { get; set; } = true;

    public bool AllowTelemetry { get; set; }

    public string? DefaultExportDirectory { get; set; }

    public string? DefaultBackupDirectory { get; set; }
}
