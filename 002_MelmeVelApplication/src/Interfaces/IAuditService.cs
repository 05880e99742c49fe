/*
 * Defines the audit contract: RecordAsync appends one AuditEntry locally, and SynchronizeAsync
 * later pushes what has been queued, optionally for a single connection. AuditEntry is a plain
 * mutable record of when the action happened, which action it was, which connection it used and a
 * short detail string.
 */
namespace MelmeVel.Application.Interfaces;

/// <summary>
/// Records security-relevant actions performed through open connections (connect/disconnect, backup, restore, ALTER,
/// export, TOTP MFA attempts) locally, and optionally mirrors them to the team portal when available.
/// </summary>
public partial interface IAuditService
{
    /// <summary>Appends an entry to the local audit log.</summary>
    Task RecordAsync(AuditEntry entry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Flushes queued audit entries to the team portal; a no-op when no portal is configured or reachable.
    /// </summary>
    Task SynchronizeAsync(Guid? connectionId = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// A single audited action.
/// </summary>
public sealed class AuditEntry
{
    /// <summary>
    /// Set once at construction, so an entry built now and recorded later keeps the earlier time
    /// unless it is overwritten.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Stable action identifier, e.g. <c>connect</c>, <c>disconnect</c>, <c>backup</c>, <c>restore</c>, <c>alter</c>, <c>export</c>, <c>mfa-verify</c>.</summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>Connection the action applied to, or <see langword="null"/> for app-level actions (update check, installer, etc.).</summary>
    public Guid? ConnectionId { get; set; }

    /// <summary>Human-oriented, non-sensitive detail (table/database name, row count, outcome). Never contains passwords or full SQL text.</summary>
    public string Details { get; set; } = string.Empty;
}
