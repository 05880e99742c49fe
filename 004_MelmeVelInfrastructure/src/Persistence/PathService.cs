/*
 * Derives every local path of the app from one root folder under the user's application data
 * directory.
 */
using MelmeVel.Core.Constants;
using MelmeVel.Core.Interfaces;

namespace MelmeVel.Infrastructure.Persistence;

/// <summary>
/// Local files of the app, all under the user's application data folder.
/// </summary>
public sealed class PathService : IPathService
{
    /// <summary>
    /// Computed once at construction; the other paths are built again from it on each read.
    /// </summary>
    public string AppDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppConstants.AppDataFolderName);

    public string LogsDirectory => Path.Combine(AppDataDirectory, AppConstants.LogsFolderName);
    public string SettingsFilePath => Path.Combine(AppDataDirectory, AppConstants.SettingsFileName);
    public string ConnectionsFilePath => Path.Combine(AppDataDirectory, AppConstants.ConnectionsFileName);
    public string LicenseFilePath => Path.Combine(AppDataDirectory, AppConstants.LicenseFileName);
    public string TempDirectory => Path.Combine(AppDataDirectory, "Temp");

    /// <summary>
    /// Directory.CreateDirectory does nothing for a folder that exists and also creates missing
    /// parent folders, so repeated calls are harmless.
    /// </summary>
    public void EnsureDirectoryExists(string path) => Directory.CreateDirectory(path);
}
