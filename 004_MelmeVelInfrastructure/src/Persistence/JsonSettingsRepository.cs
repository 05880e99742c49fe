/*
 * Loads and saves the app settings as one JSON file through JsonFileStore, and returns a new
 * default AppSettingsModel when the file is missing or holds null.
 */
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Interfaces;
using MelmeVel.Core.Models;

namespace MelmeVel.Infrastructure.Persistence;

/// <summary>
/// The app settings in one JSON file; a missing file reads as the defaults.
/// </summary>
public sealed class JsonSettingsRepository : ISettingsRepository
{
    private readonly IPathService _paths;

    public JsonSettingsRepository(IPathService paths)
    {
        _paths = paths;
    }

    public async Task<AppSettingsModel> LoadAsync(CancellationToken cancellationToken = default) =>
        await JsonFileStore.ReadAsync<AppSettingsModel>(_paths.SettingsFilePath, cancellationToken).ConfigureAwait(false)
        ?? new AppSettingsModel();

    /// <summary>
    /// The whole settings object is written each time, through a temporary file that then replaces
    /// the old one.
    /// </summary>
    public Task SaveAsync(AppSettingsModel settings, CancellationToken cancellationToken = default) =>
        JsonFileStore.WriteAsync(_paths.SettingsFilePath, settings, cancellationToken);
}
