/*
 * Asynchronous, cancellable contract to list every SqlSnippet, store one, or delete one by its
 * Guid id.
 */
namespace MelmeVel.Application.Interfaces;

public interface ISnippetRepository
{
    Task<IReadOnlyList<SqlSnippet>> GetAllAsync(CancellationToken cancellationToken = default);

    Task UpsertAsync(SqlSnippet snippet, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
