/*
 * Declares storage for executed statements. RecordAsync adds one QueryHistoryEntry,
 * ListRecentAsync reads back up to maxResults of them, and ClearAsync removes them; the last two
 * take a nullable connection id.
 */
using MelmeVel.Core.Constants;

namespace MelmeVel.Application.Interfaces;

/// <summary>
/// Persists a per-connection history of executed SQL statements (every statement, including failures). Backs
/// the SQL Editor's history pane and its autocomplete intellisense source.
/// </summary>
public interface IQueryHistoryService
{
    Task RecordAsync(QueryHistoryEntry entry, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default of 5,000 matches the default of AppOptions.MaxQueryHistoryEntries.
    /// </summary>
    Task<IReadOnlyList<QueryHistoryEntry>> ListRecentAsync(Guid? connectionId, int maxResults = AppConstants.MaxQueryHistoryEntries, CancellationToken cancellationToken = default);

    Task ClearAsync(Guid? connectionId, CancellationToken cancellationToken = default);
}

/// <summary>A single executed statement, successful or not. Holds the raw SQL text owned by the editor's current buffer.</summary>
public sealed class QueryHistoryEntry
{
    /// <summary>
    /// Each new entry gets a fresh Guid, so two records of the same SQL text stay distinct.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ConnectionId { get; set; }

    public string SqlText { get; set; } = string.Empty;

    public string? Schema { get; set; }

    public DateTime ExecutedAtUtc { get; set; } = DateTime.UtcNow;

    public TimeSpan Duration { get; set; }

    public bool IsSuccess { get; set; }

    public string? ErrorMessage { get; set; }

    public long RowCount { get; set; }
}
