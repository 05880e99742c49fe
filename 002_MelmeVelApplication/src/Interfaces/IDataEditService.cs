/*
 * Reads and edits rows by connection, schema and table name: paged reads, row counts, and insert,
 * update and delete driven by column-to-value dictionaries.
 */
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface IDataEditService
{
    /// <summary>
    /// The where and order-by clauses are optional strings, and pageNumber with pageSize selects
    /// the slice of rows.
    /// </summary>
    Task<QueryResult> GetRowsAsync(Guid connectionId, string schema, string tableName, string? whereClause, string? orderByClause, int pageNumber, int pageSize, CancellationToken cancellationToken = default);

    Task<long?> InsertRowAsync(Guid connectionId, string schema, string tableName, IReadOnlyDictionary<string, object?> values, CancellationToken cancellationToken = default);

    /// <summary>
    /// keyValues identifies the row to change, and newValues holds the column values to write.
    /// </summary>
    Task UpdateRowAsync(Guid connectionId, string schema, string tableName, IReadOnlyDictionary<string, object?> keyValues, IReadOnlyDictionary<string, object?> newValues, CancellationToken cancellationToken = default);

    Task DeleteRowAsync(Guid connectionId, string schema, string tableName, IReadOnlyDictionary<string, object?> keyValues, CancellationToken cancellationToken = default);

    Task<long> GetRowCountAsync(Guid connectionId, string schema, string tableName, string? whereClause, CancellationToken cancellationToken = default);
}
