/*
 * Database and table administration: create, alter and drop databases, and truncate, drop,
 * optimize, analyze, check and rename tables.
 */
using MelmeVel.Application.Dtos;

namespace MelmeVel.Application.Interfaces;

public interface IDatabaseAdminService
{
    Task CreateDatabaseAsync(CreateDatabaseRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Character set and collation are required strings here, unlike the nullable ones in
    /// CreateDatabaseRequest.
    /// </summary>
    Task AlterDatabaseAsync(Guid connectionId, string databaseName, string characterSet, string collation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops take a DropConfirmRequest rather than a bare name, so the generated statement and the
    /// confirmation flag travel with them.
    /// </summary>
    Task DropDatabaseAsync(DropConfirmRequest request, CancellationToken cancellationToken = default);

    Task TruncateTableAsync(Guid connectionId, string schema, string tableName, CancellationToken cancellationToken = default);

    Task DropTableAsync(DropConfirmRequest request, CancellationToken cancellationToken = default);

    Task OptimizeTableAsync(Guid connectionId, string schema, string tableName, CancellationToken cancellationToken = default);

    Task AnalyzeTableAsync(Guid connectionId, string schema, string tableName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the check returns text; the other table operations return no value.
    /// </summary>
    Task<string> CheckTableAsync(Guid connectionId, string schema, string tableName, CancellationToken cancellationToken = default);

    Task RenameTableAsync(Guid connectionId, string schema, string currentName, string newName, CancellationToken cancellationToken = default);
}
