/*
 * Runs a script from the editor on one freshly opened session and collects a result per statement:
 * rows of the first result set, affected rows, generated id and warnings. The text is split into
 * statements and run in order, optionally inside one transaction that is committed only if all
 * succeeded. While a script runs, its session's server thread id is kept under the connection id,
 * which CancelRunningQueryAsync reads to send KILL QUERY from a second session. ExplainAsync
 * reuses ExecuteAsync with the first statement prefixed by EXPLAIN. A failure to open, or a server
 * error outside a statement, comes back as a failed result.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Infrastructure.Connections;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Runs the editor's SQL as given, statement by statement on one session, and stops it on request
/// with KILL QUERY from a second session.
/// </summary>
public sealed class QueryService : IQueryService
{
    private readonly MySqlConnectionFactory _factory;
    private readonly IMetadataService _metadata;

    /// <summary>The server thread of the session running a script, by connection id.</summary>
    private readonly ConcurrentDictionary<Guid, int> _running = new();

    public QueryService(MySqlConnectionFactory factory, IMetadataService metadata)
    {
        _factory = factory;
        _metadata = metadata;
    }

    public async Task<QueryExecutionResultDto> ExecuteAsync(QueryRequestDto request, CancellationToken cancellationToken = default)
    {
        // Timing starts before the session opens, so TotalDuration includes the open.
        var watch = Stopwatch.StartNew();
        var results = new List<QueryStatementResultDto>();
        MySqlConnection db;
        try
        {
            db = await _factory.OpenAsync(request.ConnectionId, cancellationToken).ConfigureAwait(false);
        }
        catch (MySqlException ex)
        {
            // A session that cannot be opened gives a failed result with no statements.
            return new QueryExecutionResultDto { IsSuccess = false, ErrorMessage = ex.Message, TotalDuration = watch.Elapsed };
        }

        await using (db.ConfigureAwait(false))
        {
            // The driver reports the warnings of a statement without rows when its reader closes.
            var warnings = new List<string>();
            // The handler appends to the list the current statement uses. RunStatementAsync clears
            // it at each statement's start, so each result keeps only its own warnings, formatted
            // as level, code and message.
            db.InfoMessage += (_, e) => warnings.AddRange(e.Errors.Select(w => $"{w.Level} {(int)w.ErrorCode}: {w.Message}"));
            var thread = db.ServerThread;
            // The thread id is recorded before anything runs, so a cancel during ChangeDatabase or
            // any statement reaches this session. One entry is kept per connection id, so a second
            // script on the same id overwrites it.
            _running[request.ConnectionId] = thread;
            try
            {
                if (!string.IsNullOrEmpty(request.Database))
                {
                    await db.ChangeDatabaseAsync(request.Database, cancellationToken).ConfigureAwait(false);
                }

                // With UseExplicitTransaction every statement of the script runs in one
                // transaction; otherwise this stays null.
                await using var transaction = request.UseExplicitTransaction
                    ? await db.BeginTransactionAsync(cancellationToken).ConfigureAwait(false)
                    : null;
                foreach (var statement in SqlScriptSplitter.Split(request.SqlText))
                {
                    var result = await RunStatementAsync(db, transaction, statement, request, warnings, cancellationToken).ConfigureAwait(false);
                    results.Add(result);
                    // The failing statement is already in results when the loop stops; without
                    // StopOnFirstError later statements still run.
                    if (!result.IsSuccess && request.StopOnFirstError)
                    {
                        break;
                    }
                }

                if (transaction is not null)
                {
                    // Commits only when every statement succeeded, otherwise rolls back, so a
                    // failed script undoes its transactional work.
                    await (results.All(r => r.IsSuccess) ? transaction.CommitAsync(cancellationToken) : transaction.RollbackAsync(cancellationToken)).ConfigureAwait(false);
                }
            }
            catch (MySqlException ex)
            {
                // Errors outside a statement, such as changing database or ending the transaction,
                // end the run with the results gathered so far.
                return new QueryExecutionResultDto { Statements = results, IsSuccess = false, ErrorMessage = ex.Message, TotalDuration = watch.Elapsed };
            }
            finally
            {
                // Removes the entry only while it still holds this session's thread, so a newer
                // script on the same connection id keeps its own entry.
                _running.TryRemove(KeyValuePair.Create(request.ConnectionId, thread));
                // A statement without rows may have changed the schema, so cached metadata is dropped.
                if (results.Any(r => r.ColumnNames.Count == 0))
                {
                    _metadata.InvalidateCache(request.ConnectionId);
                }
            }
        }

        // The first failed statement's message becomes the script's message; an empty script
        // succeeds with no statements.
        var failed = results.FirstOrDefault(r => !r.IsSuccess);
        return new QueryExecutionResultDto
        {
            Statements = results,
            IsSuccess = failed is null,
            ErrorMessage = failed?.ErrorMessage,
            TotalDuration = watch.Elapsed
        };
    }

    public async Task CancelRunningQueryAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        // With no script tracked for this connection there is nothing to stop.
        if (!_running.TryGetValue(connectionId, out var thread))
        {
            return;
        }

        // A second session is used because the first is busy running the statement; KILL QUERY
        // ends that statement but keeps its session open.
        await using var db = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        await using var command = new MySqlCommand("KILL QUERY @thread", db);
        command.Parameters.AddWithValue("@thread", thread);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<QueryExecutionResultDto> ExplainAsync(Guid connectionId, string sqlText, string? database = null, CancellationToken cancellationToken = default)
    {
        // Only the first statement is explained, and MaxRows 0 keeps every row of the plan.
        var statement = SqlScriptSplitter.Split(sqlText).FirstOrDefault()
            ?? throw new ArgumentException("There is no statement to explain.", nameof(sqlText));
        return ExecuteAsync(new QueryRequestDto { ConnectionId = connectionId, Database = database, SqlText = "EXPLAIN " + statement, MaxRows = 0 }, cancellationToken);
    }

    /// <summary>
    /// One statement: the rows of its first result set (up to MaxRows; zero or less keeps all),
    /// then affected rows, the generated id and the warnings. A server error is returned, not thrown.
    /// </summary>
    private static async Task<QueryStatementResultDto> RunStatementAsync(MySqlConnection db, MySqlTransaction? transaction, string sql,
        QueryRequestDto request, List<string> warnings, CancellationToken cancellationToken)
    {
        // Clears the previous statement's warnings before this one starts.
        warnings.Clear();
        var result = new QueryStatementResultDto { SqlText = sql };
        var watch = Stopwatch.StartNew();
        try
        {
            // The command joins the transaction when there is one, and TimeoutSeconds applies to
            // this statement alone.
            await using var command = new MySqlCommand(sql, db, transaction) { CommandTimeout = request.TimeoutSeconds };
            var rows = new List<object?[]>();
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                do
                {
                    // Every result set is stepped through so the statement completes, but only the
                    // first one with columns fills ColumnNames and Rows.
                    if (reader.FieldCount == 0 || result.ColumnNames.Count > 0)
                    {
                        continue;
                    }

                    result.ColumnNames = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    // With MaxRows 100 and 5,000 rows, 100 are kept and NextResultAsync moves past
                    // the rest unread.
                    while ((request.MaxRows <= 0 || rows.Count < request.MaxRows) && await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        rows.Add(reader.ReadRow());
                    }
                }
                while (await reader.NextResultAsync(cancellationToken).ConfigureAwait(false));

                // RecordsAffected is -1 when no count applies, as after a SELECT; it is clamped to
                // 0.
                result.AffectedRows = Math.Max(0, reader.RecordsAffected);
            }

            result.Rows = rows;
            // Zero, meaning no id was generated, is stored as null.
            result.LastInsertId = command.LastInsertedId > 0 ? command.LastInsertedId : null;

            // Those of a statement with rows are asked for; after a SELECT this changes no ROW_COUNT().
            if (result.ColumnNames.Count > 0)
            {
                // The same command is reused with new text once its first reader is closed.
                command.CommandText = "SHOW WARNINGS";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The columns of SHOW WARNINGS are level, code and message, giving the same
                    // line shape as the InfoMessage handler.
                    warnings.Add($"{reader.GetString(0)} {reader.GetValue(1)}: {reader.GetString(2)}");
                }
            }

            // A copy is stored because the shared list is cleared by the next statement.
            result.Warnings = warnings.ToList();
        }
        catch (MySqlException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A server error becomes this statement's failed result; once cancellation is
            // requested the exception propagates instead.
            result.IsSuccess = false;
            result.ErrorMessage = ex.Message;
        }

        result.Duration = watch.Elapsed;
        return result;
    }
}
