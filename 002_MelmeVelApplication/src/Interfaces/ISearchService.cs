/*
 * Declares two search operations that both return flat lists of SearchResultItem: one over object
 * names and one over stored values. Both take the connection id as a string, whereas the other
 * services in this layer use Guid. Both accept a cancellation token so long scans can be stopped.
 */
namespace MelmeVel.Application.Interfaces;

/// <summary>
/// Cross-object search across schemas, tables, columns, views, triggers, procedures, functions, and optionally table
/// data values. Long-running calls are meant to be driven through a
/// <see cref="ProgressOperationRunner{TResult}"/> so the UI can display progress and cancellation.
/// </summary>
public partial interface ISearchService
{
    /// <summary>Searches metadata (schema/table/column/view/routine/trigger names) across databases.</summary>
    Task<IReadOnlyList<SearchResultItem>> SearchMetadataAsync(string connectionId, string? schema, string pattern, bool matchAny, CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches actual cell values (expensive: scans text columns). Only run on explicit user request; respects
    /// cancellation for long datasets.
    /// </summary>
    Task<IReadOnlyList<SearchResultItem>> SearchDataAsync(string connectionId, string? schema, string searchValue, CancellationToken cancellationToken = default);
}

/// <summary>A single search hit, normalized across metadata and data searches.</summary>
public sealed class SearchResultItem
{
    /// <summary>
    /// Qualified as Core.Enums.ObjectType because no using directive in this file imports that
    /// namespace.
    /// </summary>
    public Core.Enums.ObjectType ObjectType { get; set; }

    /// <summary>
    /// Schema, TableName and ColumnName are all nullable, so consumers must handle any of them
    /// being absent.
    /// </summary>
    public string? Schema { get; set; }

    public string? TableName { get; set; }

    public string? ColumnName { get; set; }

    /// <summary>Human-readable location/preview of the match (e.g. the matching cell value for data searches).</summary>
    public string? Preview { get; set; }

    /// <summary>Primary-key column values identifying the matching row, populated only for data searches when the source table has a primary key.</summary>
    public IReadOnlyDictionary<string, object?>? RowKeyValues { get; set; }
}
