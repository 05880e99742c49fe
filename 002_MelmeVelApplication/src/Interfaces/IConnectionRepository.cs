/*
 * Persists ConnectionProfile records keyed by Guid: list all, fetch one, insert-or-update, and
 * delete.
 */
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface IConnectionRepository
{
    Task<IReadOnlyList<ConnectionProfile>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a nullable profile, so callers must handle an unknown id.
    /// </summary>
    Task<ConnectionProfile?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task UpsertAsync(ConnectionProfile profile, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
