/*
 * Exposes the app-data, logs, settings, connections, license and temp locations as strings, plus a
 * method that makes sure a given directory exists.
 */
namespace MelmeVel.Core.Interfaces;

public interface IPathService
{
    string AppDataDirectory { get; }
    string LogsDirectory { get; }
    string SettingsFilePath { get; }
    string ConnectionsFilePath { get; }
    string LicenseFilePath { get; }
    string TempDirectory { get; }

    void EnsureDirectoryExists(string path);
}
