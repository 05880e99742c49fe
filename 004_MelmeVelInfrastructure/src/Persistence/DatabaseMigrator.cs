using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Interfaces;
using MelmeVel.Core.Models;

namespace MelmeVel.Infrastructure.Persistence;

/// <summary>
/// Makes the local store ready at start-up: the app data folders and the settings and connection
/// files. What is there already is kept.
/// </summary>
public sealed class DatabaseMigrator
{
    private readonly IPathService _paths;
    private readonly ISettingsRepository _settings;

    public DatabaseMigrator(IPathService paths, ISettingsRepository settings)
    {
        _paths = paths;
        _settings = settings;
    }

    public async Task EnsureDatabaseReadyAsync(CancellationToken cancellationToken = default)
    {
        _paths.EnsureDirectoryExists(_paths.AppDataDirectory);
        _paths.EnsureDirectoryExists(_paths.LogsDirectory);
        _paths.EnsureDirectoryExists(_paths.TempDirectory);

        if (!File.Exists(_paths.SettingsFilePath))
        {
            await _settings.SaveAsync(new AppSettingsModel(), cancellationToken).ConfigureAwait(false);
        }

        if (!File.Exists(_paths.ConnectionsFilePath))
        {
            await JsonFileStore.WriteAsync(_paths.ConnectionsFilePath, new List<ConnectionProfile>(), cancellationToken).ConfigureAwait(false);
        }
    }
}
