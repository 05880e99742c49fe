/*
 * Checks editor, query and directory settings, collecting one message per broken rule so that all
 * of them can be shown together. Nothing is thrown except for a null settings object.
 */
using MelmeVel.Application.Dtos;

namespace MelmeVel.Application.Services;

/// <summary>
/// Validates <see cref="SettingsDto"/> values before they are saved through <see cref="Interfaces.ISettingsService"/>.
/// Returns a list of human-readable messages rather than throwing, so the UI can surface them all at once instead
/// of one per attempt.
/// </summary>
public sealed class SettingsValidation
{
    public IReadOnlyList<string> Validate(SettingsDto settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var errors = new List<string>();

        // The range is inclusive: 6 and 72 pass, 5 and 73 do not.
        if (settings.EditorFontSize is < 6 or > 72)
        {
            errors.Add("Editor font size must be between 6 and 72 points.");
        }

        if (string.IsNullOrWhiteSpace(settings.EditorFontFamily))
        {
            errors.Add("Editor font family cannot be empty.");
        }

        // Zero is accepted; only negative values are reported.
        if (settings.DefaultRowLimit < 0)
        {
            errors.Add("Default row limit cannot be negative.");
        }

        // Empty or null directories are skipped. Otherwise each character is tested against
        // Path.GetInvalidPathChars, whose set depends on the platform.
        if (!string.IsNullOrEmpty(settings.DefaultExportDirectory) && settings.DefaultExportDirectory.Any(c => Path.GetInvalidPathChars().Contains(c)))
        {
            errors.Add("Default export directory contains invalid path characters.");
        }

        if (!string.IsNullOrEmpty(settings.DefaultBackupDirectory) && settings.DefaultBackupDirectory.Any(c => Path.GetInvalidPathChars().Contains(c)))
        {
            errors.Add("Default backup directory contains invalid path characters.");
        }

        return errors;
    }
}
