/*
 * Gathers shared compile-time defaults: connection, timeout, charset and pool settings, caps for
 * history and recent lists, file extensions, app-data file and folder names, and web addresses.
 * Because these are const, each value is copied into any assembly that uses it, so a change needs
 * those assemblies rebuilt.
 */
namespace MelmeVel.Core.Constants;

public static class AppConstants
{
    public const string AppName = "GalletiaDB Studio";
    public const string Company = "Sample Vendor Ltd";
    public const string Version = "1.0.0";

    /// <summary>
    /// 3306 is the standard MySQL and MariaDB port, and 22 below is the standard SSH port.
    /// </summary>
    public const int DefaultPort = 3306;
    public const int DefaultQueryLimit = 1000;
    public const int DefaultConnectTimeoutSeconds = 15;
    public const int DefaultCommandTimeoutSeconds = 30;
    public const string DefaultCharset = "utf8mb4";
    public const string DefaultCollation = "utf8mb4_general_ci";

    public const int DefaultMinPoolSize = 0;
    public const int DefaultMaxPoolSize = 100;

    public const int DefaultSshPort = 22;

    public const int MaxQueryHistoryEntries = 5000;
    public const int MaxRecentConnections = 20;

    public const string SqlFileExtension = ".sql";
    public const string SettingsFileExtension = ".json";
    public const string BackupFileExtension = ".eybak";

    public const string AppDataFolderName = "GalletiaDB Studio";
    public const string SettingsFileName = "settings.json";
    public const string ConnectionsFileName = "connections.json";
    public const string LogsFolderName = "Logs";
    public const string LicenseFileName = "license.dat";

    public const string WebsiteUrl = "https://www.sample-vendor.example/dbtool";
    public const string UpdateFeedUrl = "https://updates.sample-vendor.example/dbtool/feed.json";
}
