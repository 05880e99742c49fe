/*
 * Searches one MySQL connection in two ways: by the names of databases, tables, views, columns,
 * routines, triggers and events in information_schema, and by the values in text columns of one
 * schema's tables. Name searches go through SearchNamesAsync, which unions six information_schema
 * queries into one statement. Data searches first read the schema's column list, then run one
 * query per table that returns both each text value and a match flag for it. Both paths escape the
 * term with EscapeLike and send it as a parameter, and each call opens and disposes its own
 * connection from the factory.
 */
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Security;
using MelmeVel.Infrastructure.Connections;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Global search: object names from information_schema, and row values in the text columns of a
/// schema's tables. The term is matched with LIKE through a parameter, its % and _ escaped with '!'
/// (an explicit escape character works whatever the sql_mode). A blank term finds nothing.
/// </summary>
public sealed class SearchService : ISearchService
{
    /// <summary>Rows read per table in a data search, so one large table cannot flood the list.</summary>
    public const int MaxRowsPerTable = 100;

    /// <summary>
    /// Longer cell values are cut to this many characters, with an ellipsis appended.
    /// </summary>
    private const int MaxPreviewLength = 200;
    /// <summary>
    /// Excluded from name searches only when no schema is given.
    /// </summary>
    private const string SystemSchemas = "('information_schema', 'performance_schema', 'mysql', 'sys')";
    /// <summary>
    /// Compared case-insensitively with information_schema DATA_TYPE, so only columns of these
    /// types are searched in a data search.
    /// </summary>
    private static readonly string[] TextTypes = ["char", "varchar", "tinytext", "text", "mediumtext", "longtext", "enum", "set"];

    /// <summary>Per source: the ObjectType name, its schema, table and column columns, the name matched, and the view.</summary>
    private static readonly (string Kind, string Schema, string Table, string Column, string Name, string From)[] ObjectSources =
    [
        ("'Database'", "SCHEMA_NAME", "NULL", "NULL", "SCHEMA_NAME", "SCHEMATA"),
        ("IF(TABLE_TYPE = 'VIEW', 'View', 'Table')", "TABLE_SCHEMA", "TABLE_NAME", "NULL", "TABLE_NAME", "TABLES"),
        ("'Column'", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "COLUMN_NAME", "COLUMNS"),
        ("IF(ROUTINE_TYPE = 'FUNCTION', 'Function', 'Procedure')", "ROUTINE_SCHEMA", "ROUTINE_NAME", "NULL", "ROUTINE_NAME", "ROUTINES"),
        ("'Trigger'", "TRIGGER_SCHEMA", "EVENT_OBJECT_TABLE", "TRIGGER_NAME", "TRIGGER_NAME", "TRIGGERS"),
        ("'Event'", "EVENT_SCHEMA", "EVENT_NAME", "NULL", "EVENT_NAME", "EVENTS")
    ];

    private readonly MySqlConnectionFactory _factory;

    public SearchService(MySqlConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Searches every non-system schema for names containing the term anywhere.
    /// </summary>
    public Task<IReadOnlyList<SearchResultItem>> SearchObjectsAsync(Guid connectionId, string searchTerm, CancellationToken cancellationToken = default) =>
        SearchNamesAsync(connectionId, null, searchTerm, true, cancellationToken);

    /// <summary>matchAny finds names containing the pattern anywhere; without it a name must equal the pattern.</summary>
    public Task<IReadOnlyList<SearchResultItem>> SearchMetadataAsync(string connectionId, string? schema, string pattern, bool matchAny, CancellationToken cancellationToken = default) =>
        SearchNamesAsync(Guid.Parse(connectionId), string.IsNullOrEmpty(schema) ? null : schema, pattern, matchAny, cancellationToken);

    /// <summary>
    /// A null schema becomes empty, which the overload below resolves to the connection's default
    /// database. Guid.Parse throws if connectionId is not a valid GUID.
    /// </summary>
    public Task<IReadOnlyList<SearchResultItem>> SearchDataAsync(string connectionId, string? schema, string searchValue, CancellationToken cancellationToken = default) =>
        SearchDataAsync(Guid.Parse(connectionId), schema ?? string.Empty, searchValue, null, cancellationToken);

    /// <summary>
    /// A blank schema means the connection's default database. Each hit is one matching cell, with
    /// the primary-key values of its row when the table has a primary key.
    /// </summary>
    public async Task<IReadOnlyList<SearchResultItem>> SearchDataAsync(Guid connectionId, string schema, string searchTerm, IReadOnlyList<string>? tableNames = null, CancellationToken cancellationToken = default)
    {
        // Returns before any connection is opened.
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            return [];
        }

        // The connection is opened before the schema check because the default schema comes from
        // connection.Database.
        await using var connection = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(schema))
        {
            schema = string.IsNullOrEmpty(connection.Database)
                ? throw new InvalidOperationException("Choose a schema to search row data in.")
                : connection.Database;
        }

        // Table name to its primary-key columns and its text columns, both kept in ordinal order
        // by the query's ORDER BY. Keys compare case-insensitively, which also lets the tableNames
        // filter below match regardless of case.
        var tables = new Dictionary<string, (List<string> Keys, List<string> Texts)>(StringComparer.OrdinalIgnoreCase);
        await using (var command = new MySqlCommand(
            "SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.COLUMN_KEY FROM information_schema.COLUMNS c " +
            "JOIN information_schema.TABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME " +
            "WHERE c.TABLE_SCHEMA = @schema AND t.TABLE_TYPE IN ('BASE TABLE', 'SYSTEM VERSIONED') ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION", connection))
        {
            command.Parameters.AddWithValue("@schema", schema);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!tables.TryGetValue(reader.GetString(0), out var columns))
                {
                    // Creates the entry on the table's first column row.
                    tables[reader.GetString(0)] = columns = ([], []);
                }

                // Columns whose COLUMN_KEY is PRI form the key used to identify the row of each
                // hit.
                if (reader.GetString(3) == "PRI")
                {
                    columns.Keys.Add(reader.GetString(1));
                }

                if (TextTypes.Contains(reader.GetString(2), StringComparer.OrdinalIgnoreCase))
                {
                    columns.Texts.Add(reader.GetString(1));
                }
            }
        }

        var hits = new List<SearchResultItem>();
        // The term is matched anywhere in a value; for example, 50% becomes %50!%% so its % is
        // literal.
        var pattern = "%" + EscapeLike(searchTerm) + "%";
        foreach (var (table, columns) in tables)
        {
            // Skips tables with nothing to search, and, when tableNames is given, tables not in
            // it.
            if (columns.Texts.Count == 0 || (tableNames is not null && !tableNames.Contains(table, StringComparer.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Each text column gets one LIKE expression. It is used both as a selected flag and in
            // the WHERE clause joined with OR, so only rows with at least one matching cell come
            // back.
            var matches = columns.Texts.Select(c => $"{SqlIdentifierEscaper.EscapeIdentifier(c)} LIKE @term ESCAPE '!'").ToList();
            // Column layout: the key columns first, then a value and flag pair for each text
            // column.
            var select = columns.Keys.Select(SqlIdentifierEscaper.EscapeIdentifier)
                .Concat(columns.Texts.Select((c, i) => $"{SqlIdentifierEscaper.EscapeIdentifier(c)}, {matches[i]}"));
            await using var command = new MySqlCommand(
                $"SELECT {string.Join(", ", select)} FROM {SqlIdentifierEscaper.EscapeQualifiedName(schema, table)} WHERE {string.Join(" OR ", matches)} LIMIT {MaxRowsPerTable}", connection);
            command.Parameters.AddWithValue("@term", pattern);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Reads the first Keys.Count columns into a dictionary that every hit from this
                // row shares; it is null when the table has no primary key.
                var keys = columns.Keys.Count == 0 ? null
                    : columns.Keys.Select((key, i) => (key, value: reader.IsDBNull(i) ? null : reader.GetValue(i)))
                        .ToDictionary(k => k.key, k => k.value);
                for (var i = 0; i < columns.Texts.Count; i++)
                {
                    // With 2 key columns, text column i = 1 has its value at ordinal 4 and its
                    // flag at ordinal 5.
                    var ordinal = columns.Keys.Count + 2 * i;
                    // A zero or NULL flag means this cell did not match even though another cell
                    // in the row did.
                    if (reader.IsDBNull(ordinal + 1) || Convert.ToInt64(reader.GetValue(ordinal + 1)) == 0)
                    {
                        continue;
                    }

                    var value = Convert.ToString(reader.GetValue(ordinal)) ?? string.Empty;
                    hits.Add(new SearchResultItem
                    {
                        ObjectType = ObjectType.Table,
                        Schema = schema,
                        TableName = table,
                        ColumnName = columns.Texts[i],
                        Preview = value.Length > MaxPreviewLength ? value[..MaxPreviewLength] + "…" : value,
                        RowKeyValues = keys
                    });
                }
            }
        }

        return hits;
    }

    /// <summary>
    /// Builds one UNION ALL over ObjectSources. With no schema, system schemas are excluded;
    /// otherwise only the given schema is searched.
    /// </summary>
    private async Task<IReadOnlyList<SearchResultItem>> SearchNamesAsync(Guid connectionId, string? schema, string term, bool matchAny, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(term))
        {
            return [];
        }

        var sql = string.Join(" UNION ALL ", ObjectSources.Select(s =>
            $"SELECT {s.Kind}, {s.Schema}, {s.Table}, {s.Column}, {s.Name} FROM information_schema.{s.From} " +
            $"WHERE {s.Name} LIKE @term ESCAPE '!' AND {s.Schema} {(schema is null ? "NOT IN " + SystemSchemas : "= @schema")}"));
        await using var connection = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        await using var command = new MySqlCommand(sql, connection);
        // Without matchAny the escaped term has no wildcards, so a name must match it whole.
        command.Parameters.AddWithValue("@term", matchAny ? "%" + EscapeLike(term) + "%" : EscapeLike(term));
        command.Parameters.AddWithValue("@schema", schema);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var hits = new List<SearchResultItem>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The first column comes from each source's Kind expression and is parsed as an
            // ObjectType name; Enum.Parse throws for a kind that names no member. Preview holds
            // the matched name.
            hits.Add(new SearchResultItem
            {
                ObjectType = Enum.Parse<ObjectType>(reader.GetString(0)),
                Schema = reader.GetString(1),
                TableName = reader.IsDBNull(2) ? null : reader.GetString(2),
                ColumnName = reader.IsDBNull(3) ? null : reader.GetString(3),
                Preview = reader.GetString(4)
            });
        }

        return hits;
    }

    /// <summary>
    /// The escape character itself is doubled first so the escapes added afterwards are not doubled
    /// again: 50%_a! becomes 50!%!_a!!.
    /// </summary>
    private static string EscapeLike(string term) =>
        term.Replace("!", "!!", StringComparison.Ordinal).Replace("%", "!%", StringComparison.Ordinal).Replace("_", "!_", StringComparison.Ordinal);
}
