/*
 * Describes one downloadable release with version, channel, package location, size and optional
 * checksum; it performs no download or verification itself.
 */
using System;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// Metadata about a downloadable release.
/// </summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public UpdateChannel Channel { get; set; }
    public string? ReleaseNotes { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;
    public long PackageSizeBytes { get; set; }
    /// <summary>
    /// Nullable, so a release may carry no checksum.
    /// </summary>
    public string? Sha256Checksum { get; set; }
    public DateTime PublishedAtUtc { get; set; }
    public bool IsMandatory { get; set; }
    public string? MinimumRequiredVersion { get; set; }
}
