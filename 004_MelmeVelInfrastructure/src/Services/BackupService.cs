/*
 * Writes a MySQL dump as plain SQL text over one open connection, optionally gzip-compressed.
 * BackupAsync picks the databases, opens the file and the connection, writes a header that saves
 * the session's SQL mode and time zone, and calls WriteSchemaAsync for each database.
 * WriteSchemaAsync writes CREATE statements and, through WriteRowsAsync, the rows, then restores
 * the saved mode before views, routines, triggers and events. Definitions come from the metadata
 * service, while rows are read directly on the backup connection with the session time zone set to
 * UTC. On failure the partial file is deleted.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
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
/// Writes a SQL dump itself, without an external dump tool: per database CREATE DATABASE and USE,
/// then tables with their rows as batched INSERTs, routines, views, triggers and events, as the
/// request selects; gzip-compressed when asked.
/// </summary>
public sealed class BackupService : IBackupService
{
    /// <summary>
    /// A batch closes at whichever limit it reaches first: 500 rows, or 1 &lt;&lt; 20 = 1,048,576
    /// characters of StringBuilder length.
    /// </summary>
    private const int BatchRows = 500;
    private const int BatchBytes = 1 << 20;

    private readonly MySqlConnectionFactory _factory;
    private readonly IMetadataService _metadata;

    public BackupService(MySqlConnectionFactory factory, IMetadataService metadata)
    {
        _factory = factory;
        _metadata = metadata;
    }

    /// <summary>
    /// AllDatabases, or no database named, dumps every non-system database; SelectedTables with
    /// table names keeps only those tables and views (and the triggers on them); StructureOnly
    /// writes no rows and DataOnly only rows. EncryptArchive is not acted on here.
    /// </summary>
    public async Task BackupAsync(BackupRequestDto request, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.DestinationPath))
        {
            throw new BackupException("A destination file is required.");
        }

        _metadata.InvalidateCache(request.ConnectionId);
        // Example: Scope SelectedTables with an empty Schemas list falls back to every non-system
        // database; with Schemas containing only shop, just shop is dumped.
        var schemas = request.Scope == BackupScope.AllDatabases || request.Schemas.Count == 0
            ? (await _metadata.GetDatabasesAsync(request.ConnectionId, cancellationToken).ConfigureAwait(false))
                .Where(d => !d.IsSystemSchema).Select(d => d.Name).ToList()
            : request.Schemas.ToList();
        // An empty list, such as a server holding only system databases, stops the backup before
        // any file is created.
        if (schemas.Count == 0)
        {
            throw new BackupException("There is no database to back up.");
        }

        try
        {
            // The using blocks close the writer, the gzip stream and the file in that order, so
            // the gzip footer is written before the file closes.
            await using (var file = new FileStream(request.DestinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true))
            await using (var stream = request.Compress ? new GZipStream(file, CompressionLevel.Optimal) : (Stream)file)
            await using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                await using var db = await _factory.OpenAsync(request.ConnectionId, cancellationToken).ConfigureAwait(false);
                // Setting the session time zone to UTC makes TIMESTAMP values come out in UTC,
                // matching the TIME_ZONE that each database section sets before its rows.
                await using (var command = new MySqlCommand("SET time_zone = '+00:00'", db))
                {
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // The header keeps the restoring session's mode and time zone in @OLD_SQL_MODE and
                // @OLD_TIME_ZONE for WriteSchemaAsync to restore later, and turns foreign key
                // checks off so that tables and rows can load in any order.
                await writer.WriteAsync(
                    $"-- MelmeVel backup, {DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC\n" +
                    (string.IsNullOrWhiteSpace(request.Description) ? string.Empty : $"-- {request.Description.ReplaceLineEndings(" ")}\n") +
                    "SET NAMES utf8mb4;\nSET FOREIGN_KEY_CHECKS = 0;\nSET @OLD_SQL_MODE = @@SQL_MODE, @OLD_TIME_ZONE = @@TIME_ZONE;\n").ConfigureAwait(false);

                foreach (var schema in schemas)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report($"Backing up database {schema}...");
                    await WriteSchemaAsync(request, schema, db, writer, progress, cancellationToken).ConfigureAwait(false);
                }

                // Foreign key checks are turned back on only after every database has been
                // written.
                await writer.WriteAsync("SET FOREIGN_KEY_CHECKS = 1;\n").ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // The streams are already closed when this catch runs, so the partial file can be
            // deleted.
            if (File.Exists(request.DestinationPath))
            {
                File.Delete(request.DestinationPath);
            }

            // BackupException and cancellation are rethrown unchanged; any other error is wrapped
            // with its message.
            if (ex is BackupException or OperationCanceledException)
            {
                throw;
            }

            throw new BackupException($"Backup failed: {ex.Message}", ex) { ArchivePath = request.DestinationPath };
        }

        progress?.Report($"Backup written to {request.DestinationPath} ({new FileInfo(request.DestinationPath).Length:N0} bytes).");
    }

    private async Task WriteSchemaAsync(BackupRequestDto request, string schema, MySqlConnection db, StreamWriter writer,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var id = request.ConnectionId;
        // Scope maps to two flags: StructureOnly turns data off, DataOnly turns structure off, and
        // every other scope keeps both.
        var structure = request.Scope != BackupScope.DataOnly;
        var data = request.Scope != BackupScope.StructureOnly;
        // Table names match regardless of case; SelectedTables with no tables listed applies no
        // filter.
        var filter = request.Scope == BackupScope.SelectedTables && request.Tables.Count > 0
            ? new HashSet<string>(request.Tables, StringComparer.OrdinalIgnoreCase)
            : null;
        bool Selected(string table) => filter is null || filter.Contains(table);

        var createDatabase = await _metadata.GetCreateStatementAsync(id, schema, schema, ObjectType.Database, cancellationToken).ConfigureAwait(false);
        // CREATE DATABASE is turned into CREATE DATABASE IF NOT EXISTS, a case-sensitive text
        // replace on the statement the metadata service returns, so a restore into a server that
        // already has the database goes on. NO_AUTO_VALUE_ON_ZERO keeps a stored 0 in an
        // auto-increment column instead of generating a new id.
        await writer.WriteAsync(
            $"\n-- Database {schema}\n{createDatabase.Replace("CREATE DATABASE ", "CREATE DATABASE IF NOT EXISTS ", StringComparison.Ordinal)};\n" +
            $"USE {SqlIdentifierEscaper.EscapeIdentifier(schema)};\nSET SQL_MODE = 'NO_AUTO_VALUE_ON_ZERO', TIME_ZONE = '+00:00';\n").ConfigureAwait(false);

        foreach (var table in (await _metadata.GetTablesAsync(id, schema, cancellationToken).ConfigureAwait(false)).Where(t => Selected(t.Name)))
        {
            var name = SqlIdentifierEscaper.EscapeIdentifier(table.Name);
            if (structure)
            {
                var create = await _metadata.GetCreateStatementAsync(id, schema, table.Name, ObjectType.Table, cancellationToken).ConfigureAwait(false);
                await writer.WriteAsync($"\n-- Table {table.Name}\n" + (request.AddDropStatements ? $"DROP TABLE IF EXISTS {name};\n" : string.Empty) + create + ";\n").ConfigureAwait(false);
            }

            if (data)
            {
                var details = await _metadata.GetTableDetailsAsync(id, schema, table.Name, cancellationToken).ConfigureAwait(false);
                // When the table details are not found, no rows are written and 0 is reported.
                var rows = details is null ? 0 : await WriteRowsAsync(db, schema, details, writer, cancellationToken).ConfigureAwait(false);
                progress?.Report($"Table {schema}.{table.Name}: {rows:N0} rows.");
            }
        }

        // DataOnly ends here, with no views, routines, triggers or events.
        if (!structure)
        {
            return;
        }

        // Rows are written in UTC and a mode that keeps zero ids; the objects below are created in
        // the restoring session's own mode and time zone, in which routines run and events start.
        await writer.WriteAsync("\nSET SQL_MODE = @OLD_SQL_MODE, TIME_ZONE = @OLD_TIME_ZONE;\n").ConfigureAwait(false);
        var objects = new List<(string Kind, string Name, ObjectType Type)>();
        // Routines and events belong to no table, so any table filter leaves them out entirely.
        if (request.IncludeRoutines && filter is null)
        {
            objects.AddRange((await _metadata.GetRoutinesAsync(id, schema, cancellationToken).ConfigureAwait(false))
                .Select(r => (r.RoutineType == ObjectType.Function ? "FUNCTION" : "PROCEDURE", r.Name, r.RoutineType)));
        }

        if (request.IncludeViews)
        {
            // Each view's CREATE text is fetched here because OrderViews takes it, with the name,
            // to decide the order in which views are written.
            var views = new List<(string Name, string Create)>();
            foreach (var view in (await _metadata.GetViewsAsync(id, schema, cancellationToken).ConfigureAwait(false)).Where(v => Selected(v.Name)))
            {
                views.Add((view.Name, await _metadata.GetCreateStatementAsync(id, schema, view.Name, ObjectType.View, cancellationToken).ConfigureAwait(false)));
            }

            objects.AddRange(SqlScriptText.OrderViews(views, v => v.Name, v => v.Create).Select(v => ("VIEW", v.Name, ObjectType.View)));
        }

        if (request.IncludeTriggers)
        {
            // Triggers follow the table filter by the table they sit on, not by their own name.
            objects.AddRange((await _metadata.GetTriggersAsync(id, schema, cancellationToken).ConfigureAwait(false))
                .Where(t => Selected(t.TableName)).Select(t => ("TRIGGER", t.Name, ObjectType.Trigger)));
        }

        if (request.IncludeEvents && filter is null)
        {
            objects.AddRange((await _metadata.GetEventsAsync(id, schema, cancellationToken).ConfigureAwait(false))
                .Select(e => ("EVENT", e.Name, ObjectType.Event)));
        }

        // Objects are written in the order collected (routines, views, triggers, events), each
        // CREATE text passed through StripDefiner and then Statement.
        foreach (var (kind, name, type) in objects)
        {
            var create = await _metadata.GetCreateStatementAsync(id, schema, name, type, cancellationToken).ConfigureAwait(false);
            await writer.WriteAsync($"\n-- {kind.ToLowerInvariant()} {name}\n" +
                (request.AddDropStatements ? $"DROP {kind} IF EXISTS {SqlIdentifierEscaper.EscapeIdentifier(name)};\n" : string.Empty) +
                SqlScriptText.Statement(SqlScriptText.StripDefiner(create))).ConfigureAwait(false);
        }

        if (objects.Count > 0)
        {
            progress?.Report($"Database {schema}: {objects.Count} views, routines, triggers and events.");
        }
    }

    /// <summary>Streams a table's rows into INSERT statements of up to BatchRows rows or about BatchBytes each.</summary>
    private static async Task<long> WriteRowsAsync(MySqlConnection db, string schema, TableInfo table, StreamWriter writer, CancellationToken cancellationToken)
    {
        // DataColumns gives the column names for the INSERT and the matching SELECT list; a table
        // with no such columns writes no rows.
        var (names, select) = SqlScriptText.DataColumns(table.Columns);
        if (names.Count == 0)
        {
            return 0;
        }

        var insert = $"INSERT INTO {SqlIdentifierEscaper.EscapeIdentifier(table.Name)} ({string.Join(", ", names.Select(SqlIdentifierEscaper.EscapeIdentifier))}) VALUES\n";
        // Rows are read from the schema-qualified table, while the INSERT uses the bare table name
        // and relies on the USE written earlier.
        await using var command = new MySqlCommand($"SELECT {select} FROM {SqlIdentifierEscaper.EscapeQualifiedName(schema, table.Name)}", db);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var batch = new StringBuilder();
        var inBatch = 0;
        long count = 0;
        // One buffer is reused for every row; GetValues fills it in column order, matching the
        // INSERT column list.
        var values = new object[names.Count];
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            reader.GetValues(values);
            // The first row of a batch starts with the INSERT header, and each later row with a
            // comma and a newline.
            batch.Append(inBatch == 0 ? insert : ",\n").Append('(').AppendJoin(", ", values.Select(SqlScriptText.Literal)).Append(')');
            count++;
            // Example: 1,234 short rows give INSERTs of 500, 500 and 234 rows; wide rows close a
            // batch earlier, once its text reaches BatchBytes.
            if (++inBatch >= BatchRows || batch.Length >= BatchBytes)
            {
                await writer.WriteAsync(batch.Append(";\n"), cancellationToken).ConfigureAwait(false);
                batch.Clear();
                inBatch = 0;
            }
        }

        // Writes the last, partly filled batch; a table with no rows writes nothing at all.
        if (inBatch > 0)
        {
            await writer.WriteAsync(batch.Append(";\n"), cancellationToken).ConfigureAwait(false);
        }

        return count;
    }
}
