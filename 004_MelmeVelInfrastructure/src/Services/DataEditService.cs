/*
 * Reads and changes table rows, opening a fresh connection from the factory for each operation.
 * Reads build SELECT text from an escaped table name and the user's raw WHERE and ORDER BY text,
 * then page with LIMIT and OFFSET parameters; the row count applies the same filter. Inserts,
 * updates and deletes bind every value as a positional parameter. Updates and deletes both go
 * through ChangeByKeyAsync, which targets a single row by NULL-safe key comparison and throws when
 * nothing was affected. Before building its SET list, an update looks up the table's generated
 * columns and leaves them out.
 */
using System.Diagnostics;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Models;
using MelmeVel.Core.Security;
using MelmeVel.Infrastructure.Connections;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// The table data window's reads and writes. The WHERE and ORDER BY text the user typed runs as
/// given; names are escaped and every value is a parameter. Rows are changed by their key values.
/// </summary>
public sealed class DataEditService : IDataEditService
{
    private readonly MySqlConnectionFactory _factory;

    public DataEditService(MySqlConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task<QueryResult> GetRowsAsync(Guid connectionId, string schema, string tableName, string? whereClause, string? orderByClause,
        int pageNumber, int pageSize, CancellationToken cancellationToken = default)
    {
        var watch = Stopwatch.StartNew();
        // A page size below 1 is treated as 1.
        var size = Math.Max(1, pageSize);
        // The ORDER BY text also ends with a newline, so a trailing -- comment in it ends before
        // LIMIT.
        var sql = "SELECT * FROM " + SqlIdentifierEscaper.EscapeQualifiedName(schema, tableName) + Filter(whereClause)
            + (string.IsNullOrWhiteSpace(orderByClause) ? string.Empty : " ORDER BY " + orderByClause + "\n")
            + " LIMIT @limit OFFSET @offset";

        await using var db = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        // Page numbers start at 1, and anything lower counts as 1. The offset is multiplied as a
        // long, so a large page number cannot overflow int. Page 3 with a size of 50 gives LIMIT
        // 50 OFFSET 100.
        await using var command = db.CreateCommand(sql, [("@limit", size), ("@offset", (long)(Math.Max(1, pageNumber) - 1) * size)]);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Column names and server type names are taken from the reader's schema, so they are
        // filled even when the page has no rows.
        var statement = new QueryStatementResult
        {
            SqlText = sql,
            HasResultSet = true,
            ColumnNames = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList(),
            ColumnTypes = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToList()
        };
        var rows = new List<object?[]>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Each row is stored as one object array, in column order.
            rows.Add(reader.ReadRow());
        }

        statement.Rows = rows;
        statement.Duration = watch.Elapsed;
        return new QueryResult { SqlText = sql, Statements = [statement], TotalDuration = watch.Elapsed };
    }

    public async Task<long> GetRowCountAsync(Guid connectionId, string schema, string tableName, string? whereClause, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        var rows = await db.ReadListAsync("SELECT COUNT(*) AS N FROM " + SqlIdentifierEscaper.EscapeQualifiedName(schema, tableName) + Filter(whereClause),
            r => r.Long("N") ?? 0, cancellationToken).ConfigureAwait(false);
        // COUNT(*) always returns exactly one row, so index 0 exists; a NULL N counts as 0.
        return rows[0];
    }

    public async Task<long?> InsertRowAsync(Guid connectionId, string schema, string tableName, IReadOnlyDictionary<string, object?> values, CancellationToken cancellationToken = default)
    {
        // The keys are fixed into a list once, so the column order in the SQL matches the @v
        // parameter order. For example, {name: "a", age: 3} gives the escaped columns name, age
        // with VALUES (@v0, @v1), bound to "a" and 3.
        var columns = values.Keys.ToList();
        var sql = "INSERT INTO " + SqlIdentifierEscaper.EscapeQualifiedName(schema, tableName)
            + " (" + string.Join(", ", columns.Select(SqlIdentifierEscaper.EscapeIdentifier)) + ") VALUES ("
            + string.Join(", ", columns.Select((_, i) => "@v" + i)) + ")";

        await using var db = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        await using var command = db.CreateCommand(sql, columns.Select((c, i) => ("@v" + i, values[c])));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // LastInsertedId is 0 when the insert generated no auto-increment value, and that case is
        // reported as null.
        return command.LastInsertedId > 0 ? command.LastInsertedId : null;
    }

    public async Task UpdateRowAsync(Guid connectionId, string schema, string tableName, IReadOnlyDictionary<string, object?> keyValues,
        IReadOnlyDictionary<string, object?> newValues, CancellationToken cancellationToken = default)
    {
        // The editor sends every column of the row; a generated column refuses any value, so it is left out.
        var generated = await GeneratedColumnsAsync(connectionId, schema, tableName, cancellationToken).ConfigureAwait(false);
        // Numbering happens after the filter, so the parameters stay contiguous from @v0 even when
        // columns are skipped. Key parameters use the @k prefix, so the two sets never clash.
        var set = newValues.Where(pair => !generated.Contains(pair.Key)).Select((pair, i) => (Sql: SqlIdentifierEscaper.EscapeIdentifier(pair.Key) + " = @v" + i, Name: "@v" + i, pair.Value)).ToList();
        // When every sent column is generated, nothing runs and no error is raised, unlike an
        // update whose key matches no row.
        if (set.Count == 0)
        {
            return;
        }

        await ChangeByKeyAsync(connectionId, "UPDATE " + SqlIdentifierEscaper.EscapeQualifiedName(schema, tableName)
            + " SET " + string.Join(", ", set.Select(s => s.Sql)), keyValues, set.Select(s => (s.Name, s.Value)), cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteRowAsync(Guid connectionId, string schema, string tableName, IReadOnlyDictionary<string, object?> keyValues, CancellationToken cancellationToken = default) =>
        ChangeByKeyAsync(connectionId, "DELETE FROM " + SqlIdentifierEscaper.EscapeQualifiedName(schema, tableName), keyValues, [], cancellationToken);

    /// <summary>The user's filter on a line of its own, so a trailing comment in it cannot swallow what follows.</summary>
    private static string Filter(string? whereClause) =>
        string.IsNullOrWhiteSpace(whereClause) ? string.Empty : " WHERE " + whereClause + "\n";

    /// <summary>
    /// Runs an UPDATE or DELETE on the one row whose key columns match (NULL-safe). Without key
    /// values nothing runs, and a key that matches no row is an error, so a lost edit is not silent.
    /// </summary>
    private async Task ChangeByKeyAsync(Guid connectionId, string statement, IReadOnlyDictionary<string, object?> keyValues,
        IEnumerable<(string Name, object? Value)> parameters, CancellationToken cancellationToken)
    {
        if (keyValues.Count == 0)
        {
            throw new ArgumentException("A row is changed only by its key values, and none were given.", nameof(keyValues));
        }

        // The <=> operator matches NULL to NULL, where = would match nothing. For example, keys
        // {id: 7, code: null} give id <=> @k0 AND code <=> @k1.
        var keys = keyValues.Select((pair, i) => (Sql: SqlIdentifierEscaper.EscapeIdentifier(pair.Key) + " <=> @k" + i, Name: "@k" + i, pair.Value)).ToList();
        // LIMIT 1 caps the change at one row, even when the given key columns match several rows.
        var sql = statement + " WHERE " + string.Join(" AND ", keys.Select(k => k.Sql)) + " LIMIT 1";

        await using var db = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        // SET values and key values are bound by name, so the order of concatenation does not
        // matter.
        await using var command = db.CreateCommand(sql, parameters.Concat(keys.Select(k => (k.Name, k.Value))));
        // An affected-row count of zero means the key found nothing, and that is turned into an
        // error.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0)
        {
            throw new InvalidOperationException("No row matches the key values; it may have been changed or deleted meanwhile.");
        }
    }

    /// <summary>The table's generated columns, which take no value.</summary>
    private async Task<HashSet<string>> GeneratedColumnsAsync(Guid connectionId, string schema, string tableName, CancellationToken cancellationToken)
    {
        // The lookup uses its own connection, separate from the one the update opens afterwards.
        await using var db = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        // COALESCE makes a NULL generation expression count as empty. Ordinal case-insensitive
        // matching lets the editor's column keys match whatever their case.
        return (await db.ReadListAsync(
            "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @table AND COALESCE(GENERATION_EXPRESSION, '') <> ''",
            r => r.Text("COLUMN_NAME")!, cancellationToken, ("@schema", schema), ("@table", tableName)).ConfigureAwait(false)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
