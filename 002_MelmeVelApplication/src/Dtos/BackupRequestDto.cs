/*
 * Carries the options for one backup run passed to IBackupService.BackupAsync; compression and
 * every include flag default to on, while encryption defaults to off.
 */
using MelmeVel.Core.Enums;

namespace MelmeVel.Application.Dtos;

public sealed class BackupRequestDto
{
    public Guid ConnectionId { get; set; }

    /// <summary>
    /// Defaults to BackupScope.SelectedDatabases when the caller sets no scope.
    /// </summary>
    public BackupScope Scope { get; set; } = BackupScope.SelectedDatabases;

    /// <summary>
    /// Schemas and Tables start as empty arrays rather than null, so readers can enumerate them
    /// without null checks.
    /// </summary>
    public IReadOnlyList<string> Schemas { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> Tables { get; set; } = Array.Empty<string>();

    public string DestinationPath { get; set; } = string.Empty;

    public bool Compress { get; set; } = true;

    public bool AddDropStatements { get; set; } = true;

    public bool IncludeRoutines { get; set; } = true;

    public bool IncludeTriggers { get; set; } = true;

    public bool IncludeEvents { get; set; } = true;

    public bool IncludeViews { get; set; } = true;

    public bool EncryptArchive { get; set; }

    public string? EncryptedArchivePassphraseRef { get; set; }

    public string? Description { get; set; }
}
