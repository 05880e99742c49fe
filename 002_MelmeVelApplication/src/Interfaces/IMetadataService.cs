/*
 * Reads metadata per connection: databases, tables and table details, views, routines, triggers,
 * events and CREATE statements, plus InvalidateCache for one connection.
 */
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface IMetadataService
{
    /// <summary>
    /// Needs only a connection id, while the other listing methods also take a schema.
    /// </summary>
    Task<IReadOnlyList<DatabaseInfo>> GetDatabasesAsync(Guid connectionId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TableInfo>> GetTablesAsync(Guid connectionId, string schema, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle a table that is not found.
    /// </summary>
    Task<TableInfo?> GetTableDetailsAsync(Guid connectionId, string schema, string tableName, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ViewInfo>> GetViewsAsync(Guid connectionId, string schema, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RoutineInfo>> GetRoutinesAsync(Guid connectionId, string schema, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TriggerInfo>> GetTriggersAsync(Guid connectionId, string schema, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EventInfo>> GetEventsAsync(Guid connectionId, string schema, CancellationToken cancellationToken = default);

    /// <summary>
    /// objectType says which kind of object objectName refers to.
    /// </summary>
    Task<string> GetCreateStatementAsync(Guid connectionId, string schema, string objectName, ObjectType objectType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous, unlike every other member.
    /// </summary>
    void InvalidateCache(Guid connectionId);
}
