/*
 * Searches a connection's objects by term, or searches data in one schema, optionally limited to
 * named tables.
 */
namespace MelmeVel.Application.Interfaces;

public partial interface ISearchService
{
    Task<IReadOnlyList<SearchResultItem>> SearchObjectsAsync(Guid connectionId, string searchTerm, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SearchResultItem>> SearchDataAsync(Guid connectionId, string schema, string searchTerm, IReadOnlyList<string>? tableNames = null, CancellationToken cancellationToken = default);
}
