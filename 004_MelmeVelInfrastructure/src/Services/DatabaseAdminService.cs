/*
 * Runs database and table maintenance statements built from escaped names. Most of them go through
 * DdlText.RunAsync on a fresh connection with no database switch, which also drops the
 * connection's cached metadata even when the statement fails. A name that a statement will create
 * is checked with the identifier validator before any SQL is built. Character set and collation
 * words must pass DdlText.Word. CheckTableAsync instead reads its result rows directly and joins
 * the server's messages into text, without touching the cache.
 */
using System.Text;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Application.Validators;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Security;
using MelmeVel.Infrastructure.Connections;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Database and table maintenance, each member one statement: names escaped, new names checked
/// first, and the metadata cache dropped after every change.
/// </summary>
public sealed class DatabaseAdminService : IDatabaseAdminService
{
    private readonly MySqlConnectionFactory _factory;
    /// <summary>
    /// The metadata service is used here only to have its cache dropped after each statement.
    /// </summary>
    private readonly IMetadataService _metadata;
    private readonly IdentifierNameValidator _names;

    public DatabaseAdminService(MySqlConnectionFactory factory, IMetadataService metadata, IdentifierNameValidator names)
    {
        _factory = factory;
        _metadata = metadata;
        _names = names;
    }

    public Task CreateDatabaseAsync(CreateDatabaseRequest request, CancellationToken cancellationToken = default)
    {
        // An invalid name throws a ValidationException before any SQL text exists.
        _names.RequireName(request.DatabaseName, "Database name");
        var sql = new StringBuilder("CREATE DATABASE ");
        if (request.IfNotExists)
        {
            sql.Append("IF NOT EXISTS ");
        }

        // For example, "shop" with utf8mb4 and utf8mb4_bin gives CREATE DATABASE IF NOT EXISTS,
        // then the escaped shop, then CHARACTER SET utf8mb4 COLLATE utf8mb4_bin.
        sql.Append(SqlIdentifierEscaper.EscapeIdentifier(request.DatabaseName)).Append(CharsetClause(request.CharacterSet, request.Collation));
        return RunAsync(request.ConnectionId, sql.ToString(), cancellationToken);
    }

    public Task AlterDatabaseAsync(Guid connectionId, string databaseName, string characterSet, string collation, CancellationToken cancellationToken = default)
    {
        // The existing database name is only escaped, not validated; the charset and collation
        // words are still checked.
        var options = CharsetClause(characterSet, collation);
        // An empty clause means both the character set and the collation were blank, so there is
        // nothing to change.
        if (options.Length == 0)
        {
            throw new ValidationException("Give a character set or a collation to change.");
        }

        return RunAsync(connectionId, "ALTER DATABASE " + SqlIdentifierEscaper.EscapeIdentifier(databaseName) + options, cancellationToken);
    }

    public Task DropDatabaseAsync(DropConfirmRequest request, CancellationToken cancellationToken = default) =>
        RunAsync(request.ConnectionId, "DROP DATABASE " + SqlIdentifierEscaper.EscapeIdentifier(request.ObjectName), cancellationToken);

    public Task TruncateTableAsync(Guid connectionId, string schema, string tableName, CancellationToken cancellationToken = default) =>
        RunAsync(connectionId, "TRUNCATE TABLE " + SqlIdentifierEscaper.EscapeQualifiedName(schema, tableName), cancellationToken);

    public Task DropTableAsync(DropConfirmRequest request, CancellationToken cancellationToken = default) =>
        RunAsync(request.ConnectionId, "DROP TABLE " + Qualified(request.Schema, request.ObjectName), cancellationToken);

    public Task OptimizeTableAsync(Guid connectionId, string schema, string tableName, CancellationToken cancellationToken = default) =>
        RunAsync(connectionId, "OPTIMIZE TABLE " + SqlIdentifierEscaper.EscapeQualifiedName(schema, tableName), cancellationToken);

    public Task AnalyzeTableAsync(Guid connectionId, string schema, string tableName, CancellationToken cancellationToken = default) =>
        RunAsync(connectionId, "ANALYZE TABLE " + SqlIdentifierEscaper.EscapeQualifiedName(schema, tableName), cancellationToken);

    public async Task<string> CheckTableAsync(Guid connectionId, string schema, string tableName, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        // Each result row becomes one line of the form "Msg_type: Msg_text", for example "status:
        // OK".
        var lines = await db.ReadListAsync("CHECK TABLE " + SqlIdentifierEscaper.EscapeQualifiedName(schema, tableName),
            r => $"{r.Text("Msg_type")}: {r.Text("Msg_text")}", cancellationToken).ConfigureAwait(false);
        return string.Join(Environment.NewLine, lines);
    }

    public Task RenameTableAsync(Guid connectionId, string schema, string currentName, string newName, CancellationToken cancellationToken = default)
    {
        // Only the new name is validated, and both names use the same schema, so the table never
        // moves between databases.
        _names.RequireName(newName, "Table name");
        return RunAsync(connectionId, "RENAME TABLE " + SqlIdentifierEscaper.EscapeQualifiedName(schema, currentName) +
            " TO " + SqlIdentifierEscaper.EscapeQualifiedName(schema, newName), cancellationToken);
    }

    /// <summary>
    /// Blank parts are skipped, and when both are blank the result is empty, which
    /// AlterDatabaseAsync rejects.
    /// </summary>
    private static string CharsetClause(string? characterSet, string? collation) =>
        (string.IsNullOrWhiteSpace(characterSet) ? string.Empty : " CHARACTER SET " + DdlText.Word(characterSet, "Character set")) +
        (string.IsNullOrWhiteSpace(collation) ? string.Empty : " COLLATE " + DdlText.Word(collation, "Collation"));

    private static string Qualified(string? schema, string name) =>
        string.IsNullOrEmpty(schema) ? SqlIdentifierEscaper.EscapeIdentifier(name) : SqlIdentifierEscaper.EscapeQualifiedName(schema, name);

    /// <summary>
    /// Passing a null schema means no database switch before the statement runs.
    /// </summary>
    private Task RunAsync(Guid connectionId, string sql, CancellationToken cancellationToken) =>
        DdlText.RunAsync(_factory, _metadata, connectionId, null, cancellationToken, sql);
}
