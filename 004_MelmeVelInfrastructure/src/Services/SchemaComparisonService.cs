/*
 * Compares two schemas, possibly on different connections, into a per-object diff plus a script
 * that makes the target like the source. Tables are compared by parsing their CREATE texts into
 * columns, keys, constraints and options, and scripted with ALTER TABLE. Views, routines, triggers
 * and events are compared as whole CREATE texts and scripted as drop and re-create. Metadata
 * caches are cleared before reading so both sides are current. The same service runs a finished
 * script statement by statement, and counts identical, differing and one-sided rows of one table
 * paired by primary key.
 */
using System.Text;
using System.Text.RegularExpressions;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Models;
using MelmeVel.Core.Security;
using MelmeVel.Infrastructure.Connections;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Compares one schema with another (on the same or another connection) through the metadata
/// service and SHOW CREATE texts, writes the script that makes the target like the source, runs such
/// a script, and compares a table's rows by primary key.
/// </summary>
public sealed partial class SchemaComparisonService : ISchemaComparisonService
{
    private readonly MySqlConnectionFactory _factory;
    private readonly IMetadataService _metadata;

    public SchemaComparisonService(MySqlConnectionFactory factory, IMetadataService metadata)
    {
        _factory = factory;
        _metadata = metadata;
    }

    /// <summary>
    /// Added objects are in the source only, Removed ones in the target only. Tables are compared
    /// column by column, key by key and by their options (not their AUTO_INCREMENT counter); other
    /// objects by their CREATE text without definer and with whitespace collapsed. The script starts
    /// with USE of the target schema, so it can be applied on the target connection as it is.
    /// </summary>
    public async Task<SchemaDiff> CompareAsync(SchemaCompareRequestDto request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Side pairs a connection id with a schema so each helper takes one argument per side.
        var source = new Side(request.SourceConnectionId, request.SourceSchema);
        var target = new Side(request.TargetConnectionId, request.TargetSchema);
        // Cached metadata is dropped on both connections so the comparison reads the current
        // state.
        _metadata.InvalidateCache(source.Id);
        _metadata.InvalidateCache(target.Id);
        // LabelAsync also checks that each schema exists, throwing SchemaException before any
        // comparison work.
        var sourceLabel = await LabelAsync(source, "source", cancellationToken).ConfigureAwait(false);
        var targetLabel = await LabelAsync(target, "target", cancellationToken).ConfigureAwait(false);

        var diffs = new List<SchemaObjectDiff>();
        if (request.CompareTables)
        {
            diffs.AddRange(await CompareTablesAsync(source, target, request.TableNameFilter, cancellationToken).ConfigureAwait(false));
        }

        if (request.CompareRoutines)
        {
            // Routines carry their own procedure or function type, while the other kinds are
            // tagged with a fixed ObjectType, so one comparer serves all four.
            diffs.AddRange(await CompareObjectsAsync(source, target, async (side, ct) =>
                (await _metadata.GetRoutinesAsync(side.Id, side.Schema, ct).ConfigureAwait(false)).Select(r => (r.RoutineType, r.Name)), cancellationToken).ConfigureAwait(false));
        }

        if (request.CompareViews)
        {
            var views = await CompareObjectsAsync(source, target, async (side, ct) =>
                (await _metadata.GetViewsAsync(side.Id, side.Schema, ct).ConfigureAwait(false)).Select(v => (ObjectType.View, v.Name)), cancellationToken).ConfigureAwait(false);
            // Views are reordered by SqlScriptText.OrderViews, which is given each view's name and
            // source definition.
            diffs.AddRange(SqlScriptText.OrderViews(views, v => v.ObjectName, v => v.SourceDefinition ?? string.Empty));
        }

        if (request.CompareTriggers)
        {
            diffs.AddRange(await CompareObjectsAsync(source, target, async (side, ct) =>
                (await _metadata.GetTriggersAsync(side.Id, side.Schema, ct).ConfigureAwait(false)).Select(t => (ObjectType.Trigger, t.Name)), cancellationToken).ConfigureAwait(false));
        }

        if (request.CompareEvents)
        {
            diffs.AddRange(await CompareObjectsAsync(source, target, async (side, ct) =>
                (await _metadata.GetEventsAsync(side.Id, side.Schema, ct).ConfigureAwait(false)).Select(e => (ObjectType.Event, e.Name)), cancellationToken).ConfigureAwait(false));
        }

        // Only changed objects are scripted, in the order gathered: tables, routines, views,
        // triggers, then events.
        var changed = diffs.Where(d => d.ChangeType != DiffChangeType.Unchanged).ToList();
        // Foreign key checks are off while the script runs, so tables can be dropped, created or
        // altered regardless of references; they are turned back on at the end.
        var script = new StringBuilder($"-- Makes {targetLabel} like {sourceLabel}\nUSE {SqlIdentifierEscaper.EscapeIdentifier(target.Schema)};\nSET FOREIGN_KEY_CHECKS = 0;\n");
        foreach (var diff in changed)
        {
            script.Append($"\n-- {diff.ObjectType} {diff.ObjectName}: {diff.ChangeType}\n").Append(diff.AlterScript);
        }

        // With nothing changed the script is null rather than a header alone.
        return new SchemaDiff
        {
            SourceLabel = sourceLabel,
            TargetLabel = targetLabel,
            ObjectDiffs = diffs,
            SynchronizationScript = changed.Count == 0 ? null : script.Append("\nSET FOREIGN_KEY_CHECKS = 1;\n").ToString()
        };
    }

    /// <summary>
    /// Runs the script's statements in order on one session of the target connection; the schema is
    /// the one the script's USE names. The first failing statement ends the run with a SchemaException.
    /// </summary>
    public async Task ApplySynchronizationScriptAsync(Guid targetConnectionId, string script, CancellationToken cancellationToken = default)
    {
        // A blank script does nothing and leaves the cache as it was.
        if (string.IsNullOrWhiteSpace(script))
        {
            return;
        }

        // A single session keeps the script's leading USE in force for every later statement.
        await using var db = await _factory.OpenAsync(targetConnectionId, cancellationToken).ConfigureAwait(false);
        try
        {
            var number = 0;
            foreach (var statement in SqlScriptSplitter.Split(script))
            {
                // One-based, matching the statement's position in the split script.
                number++;
                try
                {
                    await SqlScriptText.ExecuteAsync(db, statement, cancellationToken).ConfigureAwait(false);
                }
                catch (MySqlException ex)
                {
                    // Statements before the failing one have already run and remain in effect.
                    throw new SchemaException($"Statement {number} of the script failed: {ex.Message} ({SqlScriptText.Preview(statement)})", ex);
                }
            }
        }
        finally
        {
            // Cleared even after a failure, since earlier statements may have changed the schema.
            _metadata.InvalidateCache(targetConnectionId);
        }
    }

    /// <summary>
    /// Pairs the rows of both tables by the source's primary key and compares the columns both
    /// tables have. The source rows are held in memory, so this suits tables of modest size.
    /// </summary>
    public async Task<DataCompareResult> CompareDataAsync(Guid sourceConnectionId, string sourceSchema, Guid targetConnectionId, string targetSchema,
        string tableName, CancellationToken cancellationToken = default)
    {
        // Both caches are dropped so the table details reflect the current definitions.
        _metadata.InvalidateCache(sourceConnectionId);
        _metadata.InvalidateCache(targetConnectionId);
        var sourceTable = await _metadata.GetTableDetailsAsync(sourceConnectionId, sourceSchema, tableName, cancellationToken).ConfigureAwait(false)
            ?? throw new SchemaException($"Table {sourceSchema}.{tableName} does not exist on the source.") { ObjectName = tableName };
        var targetTable = await _metadata.GetTableDetailsAsync(targetConnectionId, targetSchema, tableName, cancellationToken).ConfigureAwait(false)
            ?? throw new SchemaException($"Table {targetSchema}.{tableName} does not exist on the target.") { ObjectName = tableName };
        // Key columns come from the source's primary key in index column order; the target is only
        // checked for having columns of those names.
        var keys = sourceTable.Indexes.FirstOrDefault(i => i.IsPrimaryKey)?.Columns.Select(c => c.ColumnName).ToList();
        // No source primary key, or a key column the target table lacks, makes pairing impossible.
        if (keys is null || keys.Any(k => targetTable.Columns.All(c => c.Name != k)))
        {
            throw new SchemaException($"Table {tableName} has no primary key that both sides share, so its rows cannot be paired.") { ObjectName = tableName };
        }

        // Only non-generated columns present in both tables are compared, in source order; e.g.
        // source (id, name, total) with total generated and target (id, name, note) gives (id,
        // name).
        var names = sourceTable.Columns.Where(c => c.GenerationExpression is null).Select(c => c.Name)
            .Intersect(targetTable.Columns.Where(c => c.GenerationExpression is null).Select(c => c.Name)).ToList();
        // Each key column's position in names, used to pick the key out of a row's literals.
        var keyPositions = keys.Select(k => names.IndexOf(k)).ToArray();
        var result = new DataCompareResult { Schema = sourceSchema, TableName = tableName, KeyColumns = keys };

        // Source rows are kept as key text mapped to whole-row text, both compared ordinally.
        var sourceRows = new Dictionary<string, string>(StringComparer.Ordinal);
        await ReadRowsAsync(sourceConnectionId, sourceSchema, sourceTable, names, keyPositions, (key, row) => sourceRows[key] = row, cancellationToken).ConfigureAwait(false);
        await ReadRowsAsync(targetConnectionId, targetSchema, targetTable, names, keyPositions, (key, row) =>
        {
            // Each target row removes its match, so whatever remains afterwards is the rows found
            // only in the source. Rows count as identical when their joined literal texts are
            // equal.
            if (!sourceRows.Remove(key, out var sourceRow))
            {
                result.RowsOnlyInTarget++;
            }
            else if (sourceRow == row)
            {
                result.RowsIdentical++;
            }
            else
            {
                result.RowsDifferent++;
            }
        }, cancellationToken).ConfigureAwait(false);
        result.RowsOnlyInSource = sourceRows.Count;
        return result;
    }

    private async Task ReadRowsAsync(Guid connectionId, string schema, TableInfo table, IReadOnlyList<string> names, int[] keyPositions,
        Action<string, string> onRow, CancellationToken cancellationToken)
    {
        // DataColumns builds the select list for these columns; only its second part is used.
        var (_, select) = SqlScriptText.DataColumns(names.Select(n => table.Columns.First(c => c.Name == n)));
        await using var db = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        // There is no ORDER BY, since rows are paired by key through the dictionary.
        await using var command = new MySqlCommand($"SELECT {select} FROM {SqlIdentifierEscaper.EscapeQualifiedName(schema, table.Name)}", db);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var values = new object[names.Count];
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // GetValues fills values in select-list order, which is the order of names.
            reader.GetValues(values);
            var literals = values.Select(SqlScriptText.Literal).ToArray();
            // Values become SQL literals joined with U+0001, giving a key text from the key
            // positions and a row text from all columns.
            onRow(string.Join('\u0001', keyPositions.Select(p => literals[p])), string.Join('\u0001', literals));
        }
    }

    private async Task<string> LabelAsync(Side side, string role, CancellationToken cancellationToken)
    {
        var databases = await _metadata.GetDatabasesAsync(side.Id, cancellationToken).ConfigureAwait(false);
        // A blank schema name, or one the connection does not list, throws a SchemaException
        // naming the role.
        if (string.IsNullOrWhiteSpace(side.Schema) || databases.All(d => d.Name != side.Schema))
        {
            throw new SchemaException($"The {role} database '{side.Schema}' does not exist.") { ObjectName = side.Schema };
        }

        // The label is the profile name, a colon and the schema, e.g. 'Local: shop'.
        return $"{(await _factory.GetProfileAsync(side.Id, cancellationToken).ConfigureAwait(false)).Name}: {side.Schema}";
    }

    private async Task<IEnumerable<SchemaObjectDiff>> CompareTablesAsync(Side source, Side target, IReadOnlyList<string> filter, CancellationToken cancellationToken)
    {
        // Reads each table's CREATE text on one side, limited to the filter names
        // (case-insensitive) when a filter is given. The AUTO_INCREMENT=n option is removed so a
        // differing counter alone is no change.
        async Task<Dictionary<string, string>> CreatesAsync(Side side)
        {
            var creates = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var table in await _metadata.GetTablesAsync(side.Id, side.Schema, cancellationToken).ConfigureAwait(false))
            {
                if (filter.Count == 0 || filter.Contains(table.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var create = await _metadata.GetCreateStatementAsync(side.Id, side.Schema, table.Name, ObjectType.Table, cancellationToken).ConfigureAwait(false);
                    creates[table.Name] = AutoIncrementRegex().Replace(create, string.Empty);
                }
            }

            return creates;
        }

        var sourceTables = await CreatesAsync(source).ConfigureAwait(false);
        var targetTables = await CreatesAsync(target).ConfigureAwait(false);
        // The union of both sides' names in ordinal order; a name on one side only becomes Added
        // or Removed.
        return sourceTables.Keys.Union(targetTables.Keys).Order(StringComparer.Ordinal).Select(name =>
        {
            var diff = new SchemaObjectDiff
            {
                ObjectType = ObjectType.Table,
                ObjectName = name,
                Schema = target.Schema,
                SourceDefinition = sourceTables.GetValueOrDefault(name),
                TargetDefinition = targetTables.GetValueOrDefault(name)
            };
            var escaped = SqlIdentifierEscaper.EscapeIdentifier(name);
            // An added table is created from the source text as it is; a removed one is dropped
            // with IF EXISTS.
            if (diff.TargetDefinition is null)
            {
                (diff.ChangeType, diff.AlterScript) = (DiffChangeType.Added, diff.SourceDefinition + ";\n");
            }
            else if (diff.SourceDefinition is null)
            {
                (diff.ChangeType, diff.AlterScript) = (DiffChangeType.Removed, $"DROP TABLE IF EXISTS {escaped};\n");
            }
            else
            {
                // Both texts are parsed into parts and AlterTable decides; no listed change means
                // Unchanged with no script.
                var (changes, script) = AlterTable(escaped, TableParts.Parse(diff.SourceDefinition), TableParts.Parse(diff.TargetDefinition));
                diff.DetailedChanges = changes;
                (diff.ChangeType, diff.AlterScript) = changes.Count == 0 ? (DiffChangeType.Unchanged, null) : (DiffChangeType.Modified, script);
            }

            return diff;
        }).ToList();
    }

    /// <summary>
    /// The changes and the statements that turn the target table into the source one: constraints
    /// are dropped first and added last in statements of their own (a foreign key cannot be dropped
    /// and added under one name in one ALTER), columns, keys and options in between.
    /// </summary>
    private static (List<string> Changes, string Script) AlterTable(string table, TableParts source, TableParts target)
    {
        var changes = new List<string>();
        var clauses = new List<string>();
        var script = new StringBuilder();
        string Escape(string name) => SqlIdentifierEscaper.EscapeIdentifier(name);

        // A target constraint that differs from the source's, or that the source lacks, is dropped
        // in its own statement first. A changed one is added back later, so only a missing one is
        // recorded as removed here.
        foreach (var (name, line) in target.Constraints.Where(c => source.Constraints.GetValueOrDefault(c.Key) != c.Value))
        {
            // Foreign keys need DROP FOREIGN KEY; other constraints use DROP CONSTRAINT.
            var foreignKey = line.Contains(" FOREIGN KEY ", StringComparison.OrdinalIgnoreCase);
            script.Append($"ALTER TABLE {table} DROP {(foreignKey ? "FOREIGN KEY" : "CONSTRAINT")} {Escape(name)};\n");
            if (!source.Constraints.ContainsKey(name))
            {
                changes.Add($"Constraint {name} removed");
            }
        }

        // Differing or missing keys become DROP clauses in the one ALTER, ahead of the column
        // clauses; the primary key uses DROP PRIMARY KEY.
        foreach (var (name, _) in target.Keys.Where(k => source.Keys.GetValueOrDefault(k.Key) != k.Value))
        {
            clauses.Add(name == "PRIMARY" ? "DROP PRIMARY KEY" : $"DROP INDEX {Escape(name)}");
            if (!source.Keys.ContainsKey(name))
            {
                changes.Add($"Index {name} removed");
            }
        }

        var targetColumns = target.Columns.ToDictionary(c => c.Name, c => c.Line, StringComparer.Ordinal);
        var sourceNames = source.Columns.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
        // Target columns the source lacks are dropped.
        foreach (var (name, _) in target.Columns.Where(c => !sourceNames.Contains(c.Name)))
        {
            clauses.Add($"DROP COLUMN {Escape(name)}");
            changes.Add($"Column {name} removed");
        }

        // Compares the order of the shared columns only; e.g. source (id, a, b) and target (id, b,
        // a, c) give (id, a, b) against (id, b, a), so the order differs.
        var reordered = !source.Columns.Select(c => c.Name).Where(targetColumns.ContainsKey)
            .SequenceEqual(target.Columns.Select(c => c.Name).Where(sourceNames.Contains));
        if (reordered)
        {
            changes.Add("Column order differs");
        }

        string? previous = null;
        foreach (var (name, line) in source.Columns)
        {
            // Each source column is placed FIRST or after the previous source column, so the
            // clauses rebuild the source's order.
            var position = previous is null ? "FIRST" : "AFTER " + Escape(previous);
            if (!targetColumns.TryGetValue(name, out var targetLine))
            {
                clauses.Add($"ADD COLUMN {line} {position}");
                changes.Add($"Column {name} added: {line}");
            }
            else if (targetLine != line || reordered)
            {
                clauses.Add($"MODIFY COLUMN {line} {position}");
                if (targetLine != line)
                {
                    changes.Add($"Column {name} changed: {targetLine} -> {line}");
                }
            }

            previous = name;
        }

        // Keys new or changed in the source are added after the column clauses, in the same ALTER.
        foreach (var (name, line) in source.Keys.Where(k => target.Keys.GetValueOrDefault(k.Key) != k.Value))
        {
            clauses.Add("ADD " + line);
            changes.Add(target.Keys.TryGetValue(name, out var old) ? $"Index {name} changed: {old} -> {line}" : $"Index {name} added: {line}");
        }

        // Key and column clauses share one ALTER TABLE, which is left out when there are none.
        if (clauses.Count > 0)
        {
            script.Append($"ALTER TABLE {table}\n  {string.Join(",\n  ", clauses)};\n");
        }

        // A changed constraint, dropped earlier, is added back here with the source's text.
        foreach (var (name, line) in source.Constraints.Where(c => target.Constraints.GetValueOrDefault(c.Key) != c.Value))
        {
            script.Append($"ALTER TABLE {table} ADD {line};\n");
            changes.Add(target.Constraints.TryGetValue(name, out var old) ? $"Constraint {name} changed: {old} -> {line}" : $"Constraint {name} added: {line}");
        }

        // Options are compared as collapsed text, and any difference reapplies the source's whole
        // options text, e.g. 'ENGINE=InnoDB DEFAULT CHARSET=utf8mb4'.
        if (source.Options != target.Options)
        {
            script.Append($"ALTER TABLE {table} {source.Options};\n");
            changes.Add($"Table options changed: {target.Options} -> {source.Options}");
        }

        return (changes, script.ToString());
    }

    /// <summary>
    /// Views, routines, triggers or events of one kind listed on both sides; each is scripted from
    /// the source as DROP IF EXISTS and its CREATE statement without definer.
    /// </summary>
    private async Task<List<SchemaObjectDiff>> CompareObjectsAsync(Side source, Side target,
        Func<Side, CancellationToken, Task<IEnumerable<(ObjectType Type, string Name)>>> list, CancellationToken cancellationToken)
    {
        // Objects are keyed by type and name, so a procedure and a function of the same name are
        // separate entries.
        var sourceObjects = (await list(source, cancellationToken).ConfigureAwait(false)).ToHashSet();
        var targetObjects = (await list(target, cancellationToken).ConfigureAwait(false)).ToHashSet();
        var diffs = new List<SchemaObjectDiff>();
        // Ordered by type, then by name in ordinal order.
        foreach (var (type, name) in sourceObjects.Union(targetObjects).OrderBy(o => o.Type).ThenBy(o => o.Name, StringComparer.Ordinal))
        {
            // The CREATE text is read only on a side that lists the object, with the definer
            // removed so differing definers do not count as a change.
            async Task<string?> CreateAsync(Side side, HashSet<(ObjectType, string)> objects) => objects.Contains((type, name))
                ? SqlScriptText.StripDefiner(await _metadata.GetCreateStatementAsync(side.Id, side.Schema, name, type, cancellationToken).ConfigureAwait(false))
                : null;

            var diff = new SchemaObjectDiff
            {
                ObjectType = type,
                ObjectName = name,
                Schema = target.Schema,
                SourceDefinition = await CreateAsync(source, sourceObjects).ConfigureAwait(false),
                TargetDefinition = await CreateAsync(target, targetObjects).ConfigureAwait(false)
            };
            // The drop uses the enum name in upper case, e.g. Procedure gives 'DROP PROCEDURE IF
            // EXISTS'. The name is unqualified because the script's USE selects the schema.
            var drop = $"DROP {type.ToString().ToUpperInvariant()} IF EXISTS {SqlIdentifierEscaper.EscapeIdentifier(name)};\n";
            // Texts that differ only in whitespace count as unchanged.
            diff.ChangeType = diff switch
            {
                { TargetDefinition: null } => DiffChangeType.Added,
                { SourceDefinition: null } => DiffChangeType.Removed,
                _ when Collapse(diff.SourceDefinition) == Collapse(diff.TargetDefinition) => DiffChangeType.Unchanged,
                _ => DiffChangeType.Modified
            };
            if (diff.ChangeType == DiffChangeType.Modified)
            {
                // Trimmed target lines the source lacks are listed with '-' and source lines the
                // target lacks with '+'. When the line sets match, for example lines only
                // reordered, one 'Definition differs' entry is used.
                var sourceLines = diff.SourceDefinition!.Split('\n').Select(l => l.Trim()).ToList();
                var targetLines = diff.TargetDefinition!.Split('\n').Select(l => l.Trim()).ToList();
                diff.DetailedChanges = targetLines.Except(sourceLines).Select(l => "- " + l)
                    .Concat(sourceLines.Except(targetLines).Select(l => "+ " + l)).DefaultIfEmpty("Definition differs").ToList();
            }

            // Added and Modified both drop and re-create from the source text, passed through
            // SqlScriptText.Statement.
            diff.AlterScript = diff.ChangeType switch
            {
                DiffChangeType.Removed => drop,
                DiffChangeType.Unchanged => null,
                _ => drop + SqlScriptText.Statement(diff.SourceDefinition!)
            };
            diffs.Add(diff);
        }

        return diffs;
    }

    /// <summary>
    /// Turns every whitespace run into one space and trims; null counts as empty.
    /// </summary>
    private static string Collapse(string? text) => WhitespaceRegex().Replace(text ?? string.Empty, " ").Trim();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>
    /// Matches the option with its leading space, e.g. ' AUTO_INCREMENT=42'.
    /// </summary>
    [GeneratedRegex(@" AUTO_INCREMENT=\d+")]
    private static partial Regex AutoIncrementRegex();

    private sealed record Side(Guid Id, string Schema);

    /// <summary>
    /// The lines of a SHOW CREATE TABLE text: column definitions in order, keys and constraints by
    /// name, and the table options after the closing parenthesis.
    /// </summary>
    private sealed partial record TableParts(List<(string Name, string Line)> Columns, Dictionary<string, string> Keys,
        Dictionary<string, string> Constraints, string Options)
    {
        public static TableParts Parse(string create)
        {
            // The first line, the CREATE TABLE header, is skipped, and each later line is
            // classified by how it starts; a line matching no form is ignored.
            var parts = new TableParts(new(), new(StringComparer.Ordinal), new(StringComparer.Ordinal), string.Empty);
            var lines = create.Split('\n');
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith(')'))
                {
                    // The first line starting with ')' ends the body. It and any later lines are
                    // joined and collapsed with their first character dropped, giving e.g.
                    // 'ENGINE=InnoDB DEFAULT CHARSET=utf8mb4'.
                    return parts with { Options = Collapse(string.Join(' ', lines[i..])[1..]) };
                }

                // The separating comma is removed so a line compares equal whether or not it is
                // the last definition.
                line = line.EndsWith(',') ? line[..^1] : line;
                if (line.StartsWith('`'))
                {
                    // A line starting with a backquote is a column definition.
                    parts.Columns.Add((FirstIdentifier(line), line));
                }
                else if (line.StartsWith("PRIMARY KEY", StringComparison.Ordinal))
                {
                    // The primary key has no name of its own and is stored under PRIMARY, which
                    // AlterTable turns into DROP PRIMARY KEY.
                    parts.Keys["PRIMARY"] = line;
                }
                else if (line.StartsWith("CONSTRAINT", StringComparison.Ordinal))
                {
                    parts.Constraints[FirstIdentifier(line)] = line;
                }
                else if (KeyLineRegex().IsMatch(line))
                {
                    // Named plain, UNIQUE, FULLTEXT, SPATIAL and VECTOR keys are stored by their
                    // name.
                    parts.Keys[FirstIdentifier(line)] = line;
                }
            }

            return parts;
        }

        private static string FirstIdentifier(string line)
        {
            var name = new StringBuilder();
            // Reads the first backquoted name, turning a doubled backquote into one, e.g. `a``b`
            // gives a`b; reading stops at a single closing backquote.
            for (var i = line.IndexOf('`') + 1; i < line.Length; i++)
            {
                if (line[i] == '`' && (i + 1 >= line.Length || line[++i] != '`'))
                {
                    break;
                }

                name.Append(line[i]);
            }

            return name.ToString();
        }

        [GeneratedRegex(@"^(?:UNIQUE |FULLTEXT |SPATIAL |VECTOR )?(?:KEY|INDEX) `")]
        private static partial Regex KeyLineRegex();
    }
}
