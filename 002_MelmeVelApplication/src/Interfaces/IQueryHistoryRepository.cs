/*
 * Stores query history: add an entry, read up to maxCount entries (optionally for one connection),
 * prune entries older than a UTC time, or clear all.
 */
namespace MelmeVel.Application.Interfaces;

public interface IQueryHistoryRepository
{
    Task AddAsync(QueryHistoryEntry entry, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<QueryHistoryEntry>> GetRecentAsync(int maxCount, Guid? connectionId = null, CancellationToken cancellationToken = default);

    Task PruneOlderThanAsync(DateTime olderThanUtc, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
