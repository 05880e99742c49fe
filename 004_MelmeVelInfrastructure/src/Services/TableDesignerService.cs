/*
 * Turns table designs into DDL. LoadDesignAsync builds a TableDesignModel from the metadata
 * service, or from the schema's defaults for a new table. GenerateScriptAsync and ApplyDesignAsync
 * both pass the original and proposed designs through BuildScript, so the previewed script is the
 * one that runs. BuildScript checks names, then writes CREATE TABLE or up to two ALTER TABLE
 * statements, finding changes by comparing rendered text. Problems found while rendering throw
 * ValidationException before any connection is used.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MelmeVel.Application.Interfaces;
using MelmeVel.Application.Services;
using MelmeVel.Application.Validators;
using MelmeVel.Core.Constants;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Models;
using MelmeVel.Core.Security;
using MelmeVel.Infrastructure.Connections;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Loads a table as a design from the metadata service, rates a change with AlterRiskAnalyzer and
/// turns original vs proposed into CREATE TABLE or one ALTER TABLE. Columns are compared by their
/// rendered definitions, indexes and foreign keys by name and content; the primary key comes from
/// the columns' IsPrimaryKey flags, so primary entries in Indexes are not written as indexes.
/// </summary>
public sealed partial class TableDesignerService : ITableDesignerService
{
    /// <summary>Types whose Length is the fractional-seconds precision, e.g. DATETIME(6).</summary>
    private static readonly HashSet<string> FractionalSecondTypes = new(StringComparer.OrdinalIgnoreCase) { "TIME", "DATETIME", "TIMESTAMP" };

    /// <summary>
    /// The only actions ForeignKeyDefinition accepts for ON DELETE and ON UPDATE, passed to
    /// DdlText.OneOf.
    /// </summary>
    private static readonly string[] ReferentialActions = ["RESTRICT", "CASCADE", "SET NULL", "NO ACTION", "SET DEFAULT"];

    /// <summary>
    /// Used only to hand to DdlText.RunAsync when a design is applied; _metadata serves both
    /// loading and that run.
    /// </summary>
    private readonly MySqlConnectionFactory _factory;
    private readonly IMetadataService _metadata;
    private readonly AlterRiskAnalyzer _riskAnalyzer;
    private readonly IdentifierNameValidator _names;

    public TableDesignerService(MySqlConnectionFactory factory, IMetadataService metadata, AlterRiskAnalyzer riskAnalyzer, IdentifierNameValidator names)
    {
        _factory = factory;
        _metadata = metadata;
        _riskAnalyzer = riskAnalyzer;
        _names = names;
    }

    /// <summary>
    /// A null tableName means a new table. An unknown table returns null rather than throwing.
    /// </summary>
    public async Task<TableDesignModel?> LoadDesignAsync(Guid connectionId, string schema, string? tableName, CancellationToken cancellationToken = default)
    {
        if (tableName is null)
        {
            // A new table starts from the schema's defaults.
            var database = (await _metadata.GetDatabasesAsync(connectionId, cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(d => d.Name == schema);
            // A schema missing from the database list leaves database null, so the design falls
            // back to utf8mb4 with no collation.
            return new TableDesignModel
            {
                Schema = schema,
                Engine = "InnoDB",
                CharacterSet = database?.CharacterSet ?? "utf8mb4",
                Collation = database?.Collation,
                IsNewTable = true
            };
        }

        var table = await _metadata.GetTableDetailsAsync(connectionId, schema, tableName, cancellationToken).ConfigureAwait(false);
        if (table is null)
        {
            return null;
        }

        // Primary-key index entries are kept as loaded; Writable leaves them out when a script is
        // built.
        return new TableDesignModel
        {
            Schema = table.Schema,
            OriginalName = table.Name,
            Name = table.Name,
            Engine = table.Engine,
            // A collation name starts with its character set, e.g. utf8mb4_general_ci.
            CharacterSet = table.CharacterSet ?? table.Collation?.Split('_')[0] ?? string.Empty,
            Collation = table.Collation,
            Comment = string.IsNullOrEmpty(table.Comment) ? null : table.Comment,
            Columns = table.Columns.Select(ToDesign).ToList(),
            Indexes = table.Indexes.ToList(),
            ForeignKeys = table.ForeignKeys.ToList()
        };
    }

    /// <summary>
    /// Computed in memory from the two designs; no connection is opened.
    /// </summary>
    public Task<AlterRiskAnalysis> AnalyzeRiskAsync(TableDesignModel? original, TableDesignModel proposed, CancellationToken cancellationToken = default) =>
        Task.FromResult(_riskAnalyzer.Analyze(original, proposed));

    /// <summary>
    /// Throws ValidationException for a design that cannot be written, just as applying it would.
    /// </summary>
    public Task<string> GenerateScriptAsync(TableDesignModel? original, TableDesignModel proposed, CancellationToken cancellationToken = default) =>
        Task.FromResult(BuildScript(original, proposed));

    public async Task ApplyDesignAsync(Guid connectionId, TableDesignModel? original, TableDesignModel proposed, CancellationToken cancellationToken = default)
    {
        var script = BuildScript(original, proposed);
        // An alter with no differences yields an empty script, and then nothing is sent to the
        // server.
        if (script.Length > 0)
        {
            await DdlText.RunAsync(_factory, _metadata, connectionId, null, cancellationToken, script).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sizes come from ColumnType: "decimal(10,2) unsigned" yields arguments "10,2" and IsUnsigned
    /// true, while "int unsigned" has no parentheses, so arguments is null.
    /// </summary>
    private static ColumnDesignModel ToDesign(ColumnInfo column)
    {
        // COLUMN_TYPE carries what DATA_TYPE leaves out: "decimal(10,2) unsigned", "enum('a','b')".
        var arguments = ArgumentsRegex().Match(column.ColumnType) is { Success: true } m ? m.Groups[1].Value : null;
        var design = new ColumnDesignModel
        {
            Name = column.Name,
            OriginalName = column.Name,
            IsNew = false,
            OrdinalPosition = column.OrdinalPosition,
            DataType = column.DataType.ToUpperInvariant(),
            IsUnsigned = column.ColumnType.Contains(" unsigned", StringComparison.OrdinalIgnoreCase),
            IsAutoIncrement = column.IsAutoIncrement,
            IsNullable = column.IsNullable,
            IsPrimaryKey = column.IsPrimaryKey,
            DefaultValue = column.DefaultValue,
            IsDefaultExpression = column.IsDefaultExpression,
            GenerationExpression = column.GenerationExpression,
            IsStoredGenerated = column.IsStoredGenerated,
            CharacterSet = column.CharacterSet,
            Collation = column.Collation,
            Comment = string.IsNullOrEmpty(column.Comment) ? null : column.Comment
        };

        // Without arguments, none of the size or value fields are set here.
        if (arguments is null)
        {
            return design;
        }

        // Value-list types are tested first, since their quoted arguments would not parse as
        // numbers.
        if (MySqlDataTypes.SupportsValueList.Contains(design.DataType))
        {
            // Each quoted item becomes one value with doubled quotes collapsed: "'it''s','b'"
            // gives it's and b.
            design.EnumValues = QuotedValueRegex().Matches(arguments).Select(v => v.Groups[1].Value.Replace("''", "'", StringComparison.Ordinal)).ToList();
        }
        else if (MySqlDataTypes.SupportsPrecisionScale.Contains(design.DataType))
        {
            // "10,2" gives Precision 10 and Scale 2, "5" gives Precision 5 and Scale null; a
            // non-numeric part makes int.Parse throw FormatException.
            var parts = arguments.Split(',');
            design.Precision = int.Parse(parts[0], CultureInfo.InvariantCulture);
            design.Scale = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : null;
        }
        else if (int.TryParse(arguments, NumberStyles.None, CultureInfo.InvariantCulture, out var length))
        {
            // NumberStyles.None accepts only digits, so "255" gives Length 255, while a sign,
            // space or comma leaves Length unset.
            design.Length = length;
        }

        return design;
    }

    /// <summary>
    /// Validation runs first on every path. A design marked new gets CREATE TABLE even when an
    /// original is given.
    /// </summary>
    private string BuildScript(TableDesignModel? original, TableDesignModel proposed)
    {
        Validate(proposed);
        return original is null || proposed.IsNewTable ? CreateTable(proposed) : AlterTable(original, proposed);
    }

    /// <summary>Checks every name the script will write, before anything reaches the server.</summary>
    private void Validate(TableDesignModel design)
    {
        // Only names are checked here; types, values and key shapes are checked later while
        // rendering.
        _names.RequireName(design.Name, "Table name");
        if (design.Columns.Count == 0)
        {
            throw new ValidationException("A table needs at least one column.");
        }

        for (var i = 0; i < design.Columns.Count; i++)
        {
            // Each column name is checked together with the names of the columns before it.
            _names.RequireName(design.Columns[i].Name, "Column name", design.Columns.Take(i).Select(c => c.Name));
        }

        // Primary-key entries are skipped because no index name is written for them.
        foreach (var index in Writable(design.Indexes))
        {
            _names.RequireName(index.Name, "Index name");
        }

        foreach (var foreignKey in design.ForeignKeys)
        {
            _names.RequireName(foreignKey.Name, "Foreign key name");
        }
    }

    /// <summary>
    /// Lines are written in a fixed order: columns, the primary key in column order, indexes, then
    /// foreign keys, whose referenced schema defaults to the design's own. Table options follow the
    /// closing parenthesis only when there are any.
    /// </summary>
    private static string CreateTable(TableDesignModel design)
    {
        var lines = design.Columns.Select(ColumnDefinition).ToList();
        var primary = PrimaryKey(design);
        if (primary.Count > 0)
        {
            lines.Add("PRIMARY KEY " + ColumnList(primary));
        }

        lines.AddRange(Writable(design.Indexes).Select(IndexDefinition));
        lines.AddRange(design.ForeignKeys.Select(fk => ForeignKeyDefinition(fk, design.Schema)));

        var options = new List<string>();
        if (!string.IsNullOrWhiteSpace(design.Engine))
        {
            options.Add("ENGINE=" + DdlText.Word(design.Engine, "Engine"));
        }

        options.AddRange(CharsetOptions(design));
        if (!string.IsNullOrEmpty(design.Comment))
        {
            options.Add("COMMENT=" + SqlScriptText.Quote(design.Comment));
        }

        return $"CREATE TABLE {TableName(design.Schema, design.Name)} (\n  {string.Join(",\n  ", lines)}\n){(options.Count > 0 ? " " + string.Join(" ", options) : "")};";
    }

    /// <summary>
    /// Clauses follow a fixed order: foreign key, index, column and primary key drops, then column
    /// adds and changes, the new key, new or rebuilt indexes and foreign keys, table options, and
    /// the rename last.
    /// </summary>
    private static string AlterTable(TableDesignModel original, TableDesignModel proposed)
    {
        // This schema also fills in any foreign key whose referenced schema is empty.
        var schema = string.IsNullOrEmpty(original.Schema) ? proposed.Schema : original.Schema;
        var clauses = new List<string>();
        // The server refuses to drop and re-add a foreign key of the same name in one statement,
        // so those drops go first in a statement of their own.
        var dropFirst = new List<string>();

        // Keys are matched by name ignoring case, so two keys whose names differ only in case make
        // ToDictionary throw ArgumentException.
        var originalKeys = original.ForeignKeys.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        // The designer's rows carry no referenced schema; a key still naming its table keeps the schema it had.
        string KeySchema(ForeignKeyInfo f) => originalKeys.TryGetValue(f.Name, out var old) && old.ReferencedTable == f.ReferencedTable
            && !string.IsNullOrEmpty(old.ReferencedSchema) ? old.ReferencedSchema : schema;
        // A key counts as changed when its rendered text differs. For example, an original fk_a
        // referencing shop.orders and a proposed fk_a referencing orders with no schema render
        // alike, so the key is left alone.
        var changedKeys = proposed.ForeignKeys
            .Where(f => originalKeys.TryGetValue(f.Name, out var old) && ForeignKeyDefinition(old, schema) != ForeignKeyDefinition(f, KeySchema(f)))
            .ToList();
        // Drops use the original key's spelling of the name.
        dropFirst.AddRange(changedKeys.Select(f => "DROP FOREIGN KEY " + Id(originalKeys[f.Name].Name)));
        clauses.AddRange(proposed.RemovedForeignKeyNames.Select(n => "DROP FOREIGN KEY " + Id(n)));

        var originalIndexes = Writable(original.Indexes).ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
        // An index is rebuilt when its IndexShape differs from the original of the same name. It
        // is dropped by its original name and re-added in the same statement.
        var changedIndexes = Writable(proposed.Indexes)
            .Where(i => originalIndexes.TryGetValue(i.Name, out var old) && IndexShape(old) != IndexShape(i))
            .ToList();
        clauses.AddRange(proposed.RemovedIndexNames.Concat(changedIndexes.Select(i => originalIndexes[i.Name].Name)).Select(n => "DROP INDEX " + Id(n)));
        clauses.AddRange(proposed.RemovedColumnNames.Select(n => "DROP COLUMN " + Id(n)));

        // The key is compared in original names, so renaming a key column does not rebuild it.
        var originalPrimary = PrimaryKey(original);
        // For comparison, existing columns are mapped back to their original names, and new
        // columns get a newline prefix so they do not match an original name. If the original key
        // is (id), renaming id to user_id compares equal and nothing is rebuilt. Also marking a
        // new column code as key makes the lists differ, so the key is dropped and re-added as
        // (user_id, code).
        var proposedPrimary = PrimaryKey(proposed);
        var primaryChanged = !originalPrimary.SequenceEqual(
            proposed.Columns.Where(c => c.IsPrimaryKey).Select(c => c.IsNew ? "\n" + c.Name : c.OriginalName ?? c.Name), StringComparer.OrdinalIgnoreCase);
        // The key is dropped before the column changes and added after them, so a key over a newly
        // added column finds it in place.
        if (primaryChanged && originalPrimary.Count > 0)
        {
            clauses.Add("DROP PRIMARY KEY");
        }

        // A proposed column that is marked new, or whose original name is not found, is added.
        var originalColumns = original.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var column in proposed.Columns)
        {
            var definition = ColumnDefinition(column);
            var existing = column.IsNew ? null : originalColumns.GetValueOrDefault(column.OriginalName ?? column.Name);
            if (existing is null)
            {
                clauses.Add("ADD COLUMN " + definition);
            }
            else if (!string.Equals(existing.Name, column.Name, StringComparison.Ordinal))
            {
                // The rename test is ordinal, so a change of case alone also writes CHANGE COLUMN
                // with the full definition.
                clauses.Add($"CHANGE COLUMN {Id(existing.Name)} {definition}");
            }
            else if (ColumnDefinition(existing) != definition)
            {
                // Both sides are rendered by ColumnDefinition, so any difference in type, size,
                // nullability, default, charset, collation, comment or generation counts.
                clauses.Add("MODIFY COLUMN " + definition);
            }
        }

        if (primaryChanged && proposedPrimary.Count > 0)
        {
            clauses.Add("ADD PRIMARY KEY " + ColumnList(proposedPrimary));
        }

        // New and rebuilt indexes come after the column changes they may depend on.
        clauses.AddRange(Writable(proposed.Indexes).Where(i => !originalIndexes.ContainsKey(i.Name) || changedIndexes.Contains(i))
            .Select(i => "ADD " + IndexDefinition(i)));
        // Changed keys were dropped in the first statement, so re-adding them under the same name
        // is accepted.
        clauses.AddRange(proposed.ForeignKeys.Where(f => !originalKeys.ContainsKey(f.Name) || changedKeys.Contains(f))
            .Select(f => "ADD " + ForeignKeyDefinition(f, KeySchema(f))));

        // A blank proposed engine leaves the engine as it is; the comparison ignores case.
        if (!string.IsNullOrWhiteSpace(proposed.Engine) && !string.Equals(original.Engine, proposed.Engine, StringComparison.OrdinalIgnoreCase))
        {
            clauses.Add("ENGINE=" + DdlText.Word(proposed.Engine, "Engine"));
        }

        // Charset and collation are compared as a pair ignoring case; on any difference the
        // proposed options are written together.
        if (!CharsetOptions(original).SequenceEqual(CharsetOptions(proposed), StringComparer.OrdinalIgnoreCase))
        {
            clauses.AddRange(CharsetOptions(proposed));
        }

        // Null and empty comments count as equal; clearing a comment writes COMMENT=''.
        if ((original.Comment ?? string.Empty) != (proposed.Comment ?? string.Empty))
        {
            clauses.Add("COMMENT=" + SqlScriptText.Quote(proposed.Comment ?? string.Empty));
        }

        if (!string.Equals(original.Name, proposed.Name, StringComparison.Ordinal))
        {
            clauses.Add("RENAME TO " + TableName(schema, proposed.Name));
        }

        // The statement names the table by its original name; the RENAME TO inside it applies with
        // the statement.
        var table = TableName(schema, original.Name);
        var statements = new List<string>();
        // The foreign key drops, when present, form a statement of their own ahead of the main
        // one. With no changes at all, the result is an empty string.
        if (dropFirst.Count > 0)
        {
            statements.Add($"ALTER TABLE {table}\n  {string.Join(",\n  ", dropFirst)};");
        }

        if (clauses.Count > 0)
        {
            statements.Add($"ALTER TABLE {table}\n  {string.Join(",\n  ", clauses)};");
        }

        return string.Join("\n", statements);
    }

    /// <summary>The column as CREATE TABLE and ALTER TABLE write it; equal text means no change.</summary>
    private static string ColumnDefinition(ColumnDesignModel column)
    {
        // New and existing columns are both rendered here, and equal text means no change. The
        // type must be one or two bare words, so "double precision" passes as DOUBLE PRECISION
        // while VARCHAR(255) is rejected.
        var type = column.DataType.Trim().ToUpperInvariant();
        if (!DataTypeRegex().IsMatch(type))
        {
            throw new ValidationException($"Column '{column.Name}' has no valid data type: '{column.DataType}'.");
        }

        var sql = Id(column.Name) + " " + type;
        // Each value is quoted, so the values a and it's read ('a','it\'s').
        if (MySqlDataTypes.SupportsValueList.Contains(type))
        {
            if (column.EnumValues.Count == 0)
            {
                throw new ValidationException($"Column '{column.Name}' needs a list of values.");
            }

            sql += "(" + string.Join(",", column.EnumValues.Select(SqlScriptText.Quote)) + ")";
        }
        else if (MySqlDataTypes.SupportsPrecisionScale.Contains(type) && column.Precision is { } precision)
        {
            // Precision alone gives (10); with Scale 2 it gives (10,2); without Precision neither
            // is written.
            sql += column.Scale is { } scale ? $"({precision},{scale})" : $"({precision})";
        }
        else if ((MySqlDataTypes.SupportsLength.Contains(type) || FractionalSecondTypes.Contains(type)) && column.Length is { } length)
        {
            // For example, DATETIME with Length 6 gives DATETIME(6).
            sql += $"({length})";
        }

        if (column.IsUnsigned)
        {
            sql += " UNSIGNED";
        }

        if (!string.IsNullOrEmpty(column.CharacterSet))
        {
            sql += " CHARACTER SET " + DdlText.Word(column.CharacterSet, "Character set");
        }

        if (!string.IsNullOrEmpty(column.Collation))
        {
            sql += " COLLATE " + DdlText.Word(column.Collation, "Collation");
        }

        // Expressions (generation, default) are the user's SQL and are written as given.
        if (!string.IsNullOrWhiteSpace(column.GenerationExpression))
        {
            // A generated column gets no NULL, DEFAULT or AUTO_INCREMENT.
            sql += $" GENERATED ALWAYS AS ({column.GenerationExpression}) {(column.IsStoredGenerated ? "STORED" : "VIRTUAL")}";
        }
        else
        {
            sql += column.IsNullable ? " NULL" : " NOT NULL";
            if (column.DefaultValue is not null)
            {
                // A literal default is quoted, so 0 becomes DEFAULT '0', while an expression such
                // as CURRENT_TIMESTAMP is written bare. A null DefaultValue writes no DEFAULT.
                sql += " DEFAULT " + (column.IsDefaultExpression ? column.DefaultValue : SqlScriptText.Quote(column.DefaultValue));
            }

            if (column.IsAutoIncrement)
            {
                sql += " AUTO_INCREMENT";
            }
        }

        if (!string.IsNullOrEmpty(column.Comment))
        {
            sql += " COMMENT " + SqlScriptText.Quote(column.Comment);
        }

        return sql;
    }

    /// <summary>
    /// A unique index ux on a 10-character prefix of email, descending, reads UNIQUE INDEX ux
    /// (email(10) DESC), with names escaped.
    /// </summary>
    private static string IndexDefinition(IndexInfo index)
    {
        var kind = IndexKind(index);
        return (kind.Length > 0 ? kind + " " : "") + "INDEX " + Id(index.Name) + " (" + string.Join(", ", IndexColumns(index).Select(c =>
            Id(c.ColumnName) + (c.SubPartLength is { } part ? $"({part})" : "") + (c.IsDescending ? " DESC" : ""))) + ")";
    }

    /// <summary>What makes two indexes of one name the same: kind and column names in order.</summary>
    private static string IndexShape(IndexInfo index) =>
        IndexKind(index) + ":" + string.Join(",", IndexColumns(index).Select(c => c.ColumnName.ToLowerInvariant()));

    /// <summary>
    /// FULLTEXT and SPATIAL are decided by IndexType before uniqueness. Any other unique index gets
    /// UNIQUE, and the rest a plain INDEX.
    /// </summary>
    private static string IndexKind(IndexInfo index) => index.IndexType switch
    {
        IndexType.FullText => "FULLTEXT",
        IndexType.Spatial => "SPATIAL",
        _ when index.IsUnique || index.IndexType == IndexType.Unique => "UNIQUE",
        _ => ""
    };

    /// <summary>
    /// An index with no columns fails here instead of producing empty parentheses.
    /// </summary>
    private static List<IndexColumnInfo> IndexColumns(IndexInfo index) =>
        index.Columns.Count > 0
            ? index.Columns.OrderBy(c => c.SequenceInIndex).ToList()
            : throw new ValidationException($"Index '{index.Name}' has no columns.");

    /// <summary>
    /// Used both for writing and for comparing keys in AlterTable. The column counts must be equal
    /// and non-zero, and both actions must be among ReferentialActions.
    /// </summary>
    private static string ForeignKeyDefinition(ForeignKeyInfo foreignKey, string schema)
    {
        if (foreignKey.Columns.Count == 0 || foreignKey.Columns.Count != foreignKey.ReferencedColumns.Count)
        {
            throw new ValidationException($"Foreign key '{foreignKey.Name}' needs as many referenced columns as columns.");
        }

        var referencedSchema = string.IsNullOrEmpty(foreignKey.ReferencedSchema) ? schema : foreignKey.ReferencedSchema;
        return $"CONSTRAINT {Id(foreignKey.Name)} FOREIGN KEY {ColumnList(foreignKey.Columns)} " +
            $"REFERENCES {TableName(referencedSchema, foreignKey.ReferencedTable)} {ColumnList(foreignKey.ReferencedColumns)} " +
            $"ON DELETE {DdlText.OneOf(foreignKey.OnDelete, "On delete", ReferentialActions)} " +
            $"ON UPDATE {DdlText.OneOf(foreignKey.OnUpdate, "On update", ReferentialActions)}";
    }

    /// <summary>
    /// Yields none, one or both options; the same output feeds CREATE TABLE and the comparison in
    /// AlterTable.
    /// </summary>
    private static IEnumerable<string> CharsetOptions(TableDesignModel design)
    {
        if (!string.IsNullOrWhiteSpace(design.CharacterSet))
        {
            yield return "DEFAULT CHARSET=" + DdlText.Word(design.CharacterSet, "Character set");
        }

        if (!string.IsNullOrWhiteSpace(design.Collation))
        {
            yield return "COLLATE=" + DdlText.Word(design.Collation, "Collation");
        }
    }

    /// <summary>
    /// An entry is primary by either its flag or its IndexType.
    /// </summary>
    private static IEnumerable<IndexInfo> Writable(IEnumerable<IndexInfo> indexes) =>
        indexes.Where(i => !i.IsPrimaryKey && i.IndexType != IndexType.Primary);

    /// <summary>
    /// Current names, in the order the columns appear.
    /// </summary>
    private static List<string> PrimaryKey(TableDesignModel design) =>
        design.Columns.Where(c => c.IsPrimaryKey).Select(c => c.Name).ToList();

    private static string ColumnList(IEnumerable<string> columns) => "(" + string.Join(", ", columns.Select(Id)) + ")";

    /// <summary>
    /// An empty schema gives a bare table name.
    /// </summary>
    private static string TableName(string schema, string name) =>
        string.IsNullOrEmpty(schema) ? Id(name) : SqlIdentifierEscaper.EscapeQualifiedName(schema, name);

    private static string Id(string name) => SqlIdentifierEscaper.EscapeIdentifier(name);

    /// <summary>Type names are words, some of two, e.g. DOUBLE PRECISION; sizes have their own fields.</summary>
    [GeneratedRegex("^[A-Z][A-Z0-9]*( [A-Z0-9]+)?$")]
    private static partial Regex DataTypeRegex();

    /// <summary>
    /// Matches only when the type word is directly followed by a parenthesis; the greedy group runs
    /// to the last closing parenthesis.
    /// </summary>
    [GeneratedRegex(@"^\w+\((.*)\)")]
    private static partial Regex ArgumentsRegex();

    /// <summary>
    /// A doubled quote stays inside the captured value.
    /// </summary>
    [GeneratedRegex("'((?:[^']|'')*)'")]
    private static partial Regex QuotedValueRegex();
}
