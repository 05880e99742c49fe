/*
 * Declares save, list and delete operations for SavedQuery items. Deletion goes by the query's
 * Guid Id, and listing is filtered by a nullable connection id.
 */
namespace MelmeVel.Application.Interfaces;

/// <summary>
/// Persists user-owned saved queries (one-click reusable SELECTs scoped to a connection). Unlike
/// query history, saved queries survive indefinitely until explicitly deleted.
/// </summary>
public interface IQueryManagerService
{
    Task SaveAsync(SavedQuery query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SavedQuery>> ListAsync(Guid? connectionId, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid queryId, CancellationToken cancellationToken = default);
}

/// <summary>
/// A named, reusable SQL statement owned by the user and scoped to a connection profile. Unlike snippets
/// (<see cref="SqlSnippet"/>, <see cref="ISnippetService"/>) these belong to the user's own data.
/// </summary>
public sealed class SavedQuery
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// This id is nullable, unlike QueryHistoryEntry.ConnectionId, so a saved query need not name a
    /// connection.
    /// </summary>
    public Guid? ConnectionId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string SqlText { get; set; } = string.Empty;

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Null on a new instance; only CreatedAtUtc is filled in at construction.
    /// </summary>
    public DateTime? ModifiedAtUtc { get; set; }

    /// <summary>
    /// Starts as an empty list, so Tags is never null on a new query unless the property is set to
    /// null.
    /// </summary>
    public List<string> Tags { get; set; } = [];

    /// <summary>Optional folder name for grouping; purely client-side organization metadata.</summary>
    public string? Group { get; set; }
}
