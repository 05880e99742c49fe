/*
 * Loads the stored AppSettingsModel through the repository and copies thirteen of its fields into
 * a SettingsDto. Saving runs the DTO through SettingsValidation first. If it passes, the current
 * model is reloaded, those same thirteen fields are overwritten and the whole model is written
 * back, so stored fields the DTO does not carry keep their values. Reset skips validation and
 * hands a freshly constructed AppSettingsModel to the repository.
 */
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Application.Services;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Models;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// The user's settings: SettingsDto over the stored AppSettingsModel, checked by SettingsValidation
/// before anything is saved.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private readonly ISettingsRepository _repository;
    private readonly SettingsValidation _validation;

    public SettingsService(ISettingsRepository repository, SettingsValidation validation)
    {
        _repository = repository;
        _validation = validation;
    }

    /// <summary>
    /// The fields copied here must match those written back in SaveSettingsAsync. A field added to
    /// only one side would not survive a load-and-save round trip.
    /// </summary>
    public async Task<SettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        var model = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
        return new SettingsDto
        {
            Theme = model.Theme,
            Language = model.Language,
            EditorFontFamily = model.EditorFontFamily,
            EditorFontSize = model.EditorFontSize,
            EnableAutoComplete = model.EnableAutoComplete,
            DefaultRowLimit = model.DefaultRowLimit,
            ConfirmDestructiveStatements = model.ConfirmDestructiveStatements,
            CheckForUpdatesAutomatically = model.CheckForUpdatesAutomatically,
            UpdateChannel = model.UpdateChannel,
            RestoreSessionOnStartup = model.RestoreSessionOnStartup,
            AllowTelemetry = model.AllowTelemetry,
            DefaultExportDirectory = model.DefaultExportDirectory,
            DefaultBackupDirectory = model.DefaultBackupDirectory
        };
    }

    public async Task SaveSettingsAsync(SettingsDto settings, CancellationToken cancellationToken = default)
    {
        // Validation runs before any repository call, so invalid input causes no read and no
        // write. All errors found are thrown together in one ValidationException.
        var errors = _validation.Validate(settings);
        if (errors.Count > 0)
        {
            throw new ValidationException(errors);
        }

        // Fields the dialog does not show (window layout and the like) are kept as stored.
        var model = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
        // These are exactly the fields GetSettingsAsync reads, so saving an unchanged DTO writes
        // back the values that were loaded.
        model.Theme = settings.Theme;
        model.Language = settings.Language;
        model.EditorFontFamily = settings.EditorFontFamily;
        model.EditorFontSize = settings.EditorFontSize;
        model.EnableAutoComplete = settings.EnableAutoComplete;
        model.DefaultRowLimit = settings.DefaultRowLimit;
        model.ConfirmDestructiveStatements = settings.ConfirmDestructiveStatements;
        model.CheckForUpdatesAutomatically = settings.CheckForUpdatesAutomatically;
        model.UpdateChannel = settings.UpdateChannel;
        model.RestoreSessionOnStartup = settings.RestoreSessionOnStartup;
        model.AllowTelemetry = settings.AllowTelemetry;
        model.DefaultExportDirectory = settings.DefaultExportDirectory;
        model.DefaultBackupDirectory = settings.DefaultBackupDirectory;
        await _repository.SaveAsync(model, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Not validated and not awaited here; the caller receives the repository's task directly.
    /// </summary>
    public Task ResetToDefaultsAsync(CancellationToken cancellationToken = default) =>
        _repository.SaveAsync(new AppSettingsModel(), cancellationToken);
}
