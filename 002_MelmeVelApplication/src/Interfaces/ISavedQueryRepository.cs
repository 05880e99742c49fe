/*
 * Persists SavedQuery items keyed by Guid: list all, fetch one, insert-or-update, and delete.
 */
namespace MelmeVel.Application.Interfaces;

public interface ISavedQueryRepository
{
    Task<IReadOnlyList<SavedQuery>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a nullable result, so callers must handle an unknown id.
    /// </summary>
    Task<SavedQuery?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task UpsertAsync(SavedQuery query, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
