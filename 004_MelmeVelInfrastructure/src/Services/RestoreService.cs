/*
 * Restores a SQL dump file on one session of a connection. ReadScriptAsync detects gzip from the
 * file's first two bytes and reads the text as UTF-8. The splitter turns that text into
 * statements, and RestoreAsync runs them in order, optionally redirecting the run into an override
 * schema and dropping each object before its CREATE. Progress goes to the optional reporter, and
 * the connection's metadata cache is cleared however the run ends.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Security;
using MelmeVel.Infrastructure.Connections;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Runs a plain or gzipped SQL dump against a connection, statement by statement on one session.
/// </summary>
public sealed partial class RestoreService : IRestoreService
{
    /// <summary>
    /// A progress line is reported every 500 statements, counting skipped and failed ones too.
    /// </summary>
    private const int ProgressEvery = 500;

    private readonly MySqlConnectionFactory _factory;
    private readonly IMetadataService _metadata;

    public RestoreService(MySqlConnectionFactory factory, IMetadataService metadata)
    {
        _factory = factory;
        _metadata = metadata;
    }

    /// <summary>
    /// With TargetSchemaOverride the schema is created if missing and the dump's own CREATE DATABASE
    /// and USE statements are skipped, so everything runs in the override. DropExistingObjects drops
    /// each table, view, routine, trigger or event before the statement that creates it. A failing
    /// statement ends the run with a BackupException when StopOnFirstError is set, else it is
    /// reported and skipped.
    /// </summary>
    public async Task RestoreAsync(RestoreRequestDto request, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!File.Exists(request.SourcePath))
        {
            throw new BackupException($"The backup file {request.SourcePath} does not exist.") { ArchivePath = request.SourcePath };
        }

        // The whole decompressed script is held in memory before anything runs.
        var (script, compressed) = await ReadScriptAsync(request.SourcePath, cancellationToken).ConfigureAwait(false);
        var statements = SqlScriptSplitter.Split(script).ToList();
        progress?.Report($"Read {statements.Count:N0} statements from {request.SourcePath}{(compressed ? " (gzip)" : string.Empty)}.");

        await using var db = await _factory.OpenAsync(request.ConnectionId, cancellationToken).ConfigureAwait(false);
        // A blank override means none; a given one is trimmed.
        var target = string.IsNullOrWhiteSpace(request.TargetSchemaOverride) ? null : request.TargetSchemaOverride.Trim();
        var run = 0;
        var failed = 0;
        try
        {
            if (target is not null)
            {
                // The override database is created if missing and made current, so unqualified
                // names in the dump land in it.
                await SqlScriptText.ExecuteAsync(db, $"CREATE DATABASE IF NOT EXISTS {SqlIdentifierEscaper.EscapeIdentifier(target)}", cancellationToken).ConfigureAwait(false);
                await db.ChangeDatabaseAsync(target, cancellationToken).ConfigureAwait(false);
                progress?.Report($"Restoring into database {target}.");
            }

            for (var i = 0; i < statements.Count; i++)
            {
                var statement = statements[i];
                // In override mode, statements starting with CREATE DATABASE, CREATE SCHEMA or USE
                // are skipped and counted neither as run nor as failed.
                if (target is not null && SchemaSwitchRegex().IsMatch(statement))
                {
                    continue;
                }

                try
                {
                    // The captured kind and name build the drop, e.g. 'CREATE OR REPLACE VIEW `v`
                    // AS ...' gives 'DROP VIEW IF EXISTS `v`'. The name keeps its quoting and any
                    // schema prefix as written.
                    if (request.DropExistingObjects && CreateObjectRegex().Match(statement) is { Success: true } create)
                    {
                        await SqlScriptText.ExecuteAsync(db, $"DROP {create.Groups[1].Value.ToUpperInvariant()} IF EXISTS {create.Groups[2].Value}", cancellationToken).ConfigureAwait(false);
                    }

                    await SqlScriptText.ExecuteAsync(db, statement, cancellationToken).ConfigureAwait(false);
                    run++;
                }
                catch (MySqlException ex)
                {
                    failed++;
                    // Statement numbers are one-based, and the preview shows part of the failing
                    // text.
                    var message = $"Statement {i + 1} failed: {ex.Message} ({SqlScriptText.Preview(statement)})";
                    if (request.StopOnFirstError)
                    {
                        throw new BackupException(message, ex) { ArchivePath = request.SourcePath };
                    }

                    progress?.Report(message + " - skipped.");
                }

                // i + 1 is the number handled so far, so reports come at 500, 1,000 and so on.
                if ((i + 1) % ProgressEvery == 0)
                {
                    progress?.Report($"{i + 1:N0} of {statements.Count:N0} statements done.");
                }
            }
        }
        finally
        {
            // Runs even when the restore throws, since earlier statements may already have changed
            // the schema.
            _metadata.InvalidateCache(request.ConnectionId);
        }

        progress?.Report($"Restore finished: {run:N0} statements run, {failed:N0} failed.");
    }

    private static async Task<(string Script, bool Compressed)> ReadScriptAsync(string path, CancellationToken cancellationToken)
    {
        await using var file = File.OpenRead(path);
        var magic = new byte[2];
        // A file shorter than two bytes is read as plain text; gzip data begins with the bytes
        // 0x1F 0x8B.
        var compressed = await file.ReadAtLeastAsync(magic, 2, false, cancellationToken).ConfigureAwait(false) == 2
            && magic[0] == 0x1F && magic[1] == 0x8B;
        // Rewinds so that either the plain reader or the GZip stream starts at the first byte.
        file.Position = 0;
        await using var stream = compressed ? new GZipStream(file, CompressionMode.Decompress) : (Stream)file;
        // StreamReader still honours a byte order mark at the start of the text.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return (await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false), compressed);
    }

    /// <summary>
    /// Matches CREATE DATABASE, CREATE SCHEMA or USE at the very start of a statement, in any
    /// letter case.
    /// </summary>
    [GeneratedRegex(@"^(?:CREATE\s+(?:DATABASE|SCHEMA)\b|USE\s)", RegexOptions.IgnoreCase)]
    private static partial Regex SchemaSwitchRegex();

    /// <summary>The kind and the name, as written, of the object a CREATE statement makes.</summary>
    [GeneratedRegex(@"^CREATE\s+(?:OR\s+REPLACE\s+)?(?:ALGORITHM\s*=\s*\w+\s+)?(?:DEFINER\s*=\s*\S+\s+)?(?:SQL\s+SECURITY\s+\w+\s+)?" +
        @"(TABLE|VIEW|PROCEDURE|FUNCTION|TRIGGER|EVENT)\s+(?:IF\s+NOT\s+EXISTS\s+)?((?:`(?:[^`]|``)+`|[\w$]+)(?:\.(?:`(?:[^`]|``)+`|[\w$]+))?)",
        RegexOptions.IgnoreCase)]
    private static partial Regex CreateObjectRegex();
}
