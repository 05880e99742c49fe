/*
 * Holds application-wide settings. The property initializers act as defaults whenever
 * configuration supplies no value for a key, and the properties are settable so configuration
 * binding can overwrite them.
 */
using MelmeVel.Core.Constants;

namespace MelmeVel.Application.Options;

/// <summary>
/// Strongly-typed application options bound from the <c>MelmeVel</c> configuration section and/or
/// environment variables. Kept deliberately small; feature-specific options live with their feature.
/// </summary>
public sealed class AppOptions
{
    /// <summary>
    /// Name of the configuration section these options bind from. With
    /// Microsoft.Extensions.Configuration a key is addressed as MelmeVel:DefaultQueryLimit, or as
    /// MelmeVel__DefaultQueryLimit in an environment variable. Changing this string changes which
    /// keys are read.
    /// </summary>
    public const string SectionName = "MelmeVel";

    /// <summary>Default row limit applied to ad-hoc SELECT execution when the user has not chosen one.</summary>
    public int DefaultQueryLimit { get; set; } = AppConstants.DefaultQueryLimit;

    /// <summary>Default connect timeout, in seconds, copied into newly created connection profiles.</summary>
    public int DefaultConnectTimeoutSeconds { get; set; } = AppConstants.DefaultConnectTimeoutSeconds;

    /// <summary>Default command timeout, in seconds, copied into newly created connection profiles.</summary>
    public int DefaultCommandTimeoutSeconds { get; set; } = AppConstants.DefaultCommandTimeoutSeconds;

    /// <summary>Maximum number of entries retained by <see cref="Interfaces.IQueryHistoryService"/> before oldest entries are purged.</summary>
    public int MaxQueryHistoryEntries { get; set; } = AppConstants.MaxQueryHistoryEntries;

    /// <summary>Maximum number of connections shown in the recent connections list on the landing page.</summary>
    public int MaxRecentConnections { get; set; } = AppConstants.MaxRecentConnections;

    /// <summary>HTTPS endpoint serving the known-good component manifest and release notes for update checks.</summary>
    public string UpdateFeedUrl { get; set; } = "https://updates.example/dbstudio/feed.json";

    /// <summary>Enterprise policy switch; telemetry transmission is never enabled without user consent regardless of this value.</summary>
    public bool TelemetryAllowedByPolicy { get; set; } = true;

    /// <summary>Enforces base vs pro edition feature gating at runtime.</summary>
    public bool EnableLicenseEnforcement { get; set; } = true;
}
