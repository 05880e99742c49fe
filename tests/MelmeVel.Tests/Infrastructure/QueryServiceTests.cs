/*
 * Integration tests for IQueryService and the static SqlScriptSplitter, run against the fixture's
 * connection and scratch database. Scripts are sent through a RunAsync helper, and the result
 * holds one entry per statement that ran, with its SQL text, columns, rows, affected rows, last
 * insert id, warnings and error. The tests cover splitting around quotes, comments and DELIMITER
 * blocks, error handling with and without StopOnFirstError, row limits, cancelling from another
 * task, finding the statement at the caret, EXPLAIN, and dropping the cached table list after a
 * schema change.
 */
using System.Diagnostics;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Infrastructure.Services;

namespace MelmeVel.Tests.Infrastructure;

public class QueryServiceTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _fx;
    private readonly IQueryService _query;

    public QueryServiceTests(ServerFixture fixture)
    {
        _fx = fixture;
        _query = fixture.Get<IQueryService>();
    }

    /// <summary>
    /// By default the helper stops on the first error and keeps at most 1000 rows per statement.
    /// </summary>
    private Task<QueryExecutionResultDto> RunAsync(string sql, bool stopOnFirstError = true, int maxRows = 1000) =>
        _query.ExecuteAsync(new QueryRequestDto
        {
            ConnectionId = _fx.ConnectionId, Database = _fx.Database, SqlText = sql, StopOnFirstError = stopOnFirstError, MaxRows = maxRows
        });

    [Fact]
    public async Task A_two_statement_script_gives_one_result_per_statement()
    {
        await _fx.ExecAsync("CREATE TABLE q_items (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(20))");

        // The semicolon inside the string literal 'a;b' does not end a statement, so the script
        // splits into exactly two.
        var result = await RunAsync("INSERT INTO q_items (name) VALUES ('a;b'), ('c');\nSELECT id, name FROM q_items ORDER BY id;");

        Assert.True(result.IsSuccess);
        Assert.Equal(2, result.Statements.Count);
        var insert = result.Statements[0];
        // The stored SqlText has its trailing semicolon removed; the two-row insert affects 2 rows
        // and reports 1, the first generated id.
        Assert.Equal(("INSERT INTO q_items (name) VALUES ('a;b'), ('c')", 2L, 1L), (insert.SqlText, insert.AffectedRows, insert.LastInsertId));
        var select = result.Statements[1];
        Assert.Equal(new[] { "id", "name" }, select.ColumnNames);
        Assert.Equal(new object?[] { "a;b", "c" }, select.Rows.Select(r => r[1]));
    }

    [Fact]
    public async Task Quotes_comments_and_DELIMITER_do_not_split_a_statement()
    {
        var result = await RunAsync(
            "DELIMITER $$\nCREATE PROCEDURE q_proc() BEGIN SELECT 'x;y' AS v; END$$\nDELIMITER ;\n" +
            "-- a comment; with a semicolon\nCALL q_proc(); /* ; */ SELECT `a;b` FROM (SELECT \"1;\" AS `a;b`) t; # done;\n");

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(3, result.Statements.Count);
        // The $$ delimiter is removed, so the procedure text ends in END.
        Assert.EndsWith("END", result.Statements[0].SqlText);
        Assert.Equal("x;y", result.Statements[1].Rows.Single()[0]);
        Assert.Equal(("a;b", "1;"), (result.Statements[2].ColumnNames.Single(), result.Statements[2].Rows.Single()[0]));
    }

    [Fact]
    public async Task A_bad_statement_gives_its_error_and_StopOnFirstError_decides_whether_the_rest_runs()
    {
        // The first two statements succeed with a truncation warning each, the third is a syntax
        // error, and the fourth is a valid SELECT.
        const string script = "SELECT 1 + '1x'; DO 1 + '2x'; SELEC oops; SELECT 2";

        var stopped = await RunAsync(script);
        Assert.False(stopped.IsSuccess);
        // The failed statement is still listed; SELECT 2 after it never ran.
        Assert.Equal(3, stopped.Statements.Count);
        // Each warning is formatted as "Warning <code>: <message>".
        Assert.Equal("Warning 1292: Truncated incorrect DOUBLE value: '1x'", Assert.Single(stopped.Statements[0].Warnings));
        Assert.Contains("'2x'", Assert.Single(stopped.Statements[1].Warnings));
        Assert.False(stopped.Statements[2].IsSuccess);
        Assert.Contains("SQL syntax", stopped.Statements[2].ErrorMessage);
        // The overall error message is that of the statement that failed.
        Assert.Equal(stopped.Statements[2].ErrorMessage, stopped.ErrorMessage);

        var continued = await RunAsync(script, stopOnFirstError: false);
        Assert.False(continued.IsSuccess);
        // Without stopping, all four statements run, but the whole result still counts as failed.
        Assert.Equal(4, continued.Statements.Count);
        Assert.Equal(2L, Convert.ToInt64(continued.Statements[3].Rows.Single()[0]));
    }

    [Fact]
    public async Task MaxRows_cuts_the_rows_and_the_next_statement_still_runs()
    {
        var result = await RunAsync("SELECT 1 UNION ALL SELECT 2 UNION ALL SELECT 3; SELECT 'next'", maxRows: 2);

        Assert.True(result.IsSuccess);
        // The three rows are cut to two, and the cut does not count as a failure.
        Assert.Equal(2, result.Statements[0].Rows.Count);
        Assert.Equal("next", result.Statements[1].Rows.Single()[0]);
    }

    [Fact]
    public async Task CancelRunningQuery_stops_a_sleep_from_another_task()
    {
        var watch = Stopwatch.StartNew();
        // This call is not awaited, so the sleep runs while the test goes on.
        var running = RunAsync("SELECT SLEEP(10) AS slept; SELECT 'after'");
        // Polls the server's process list every 50 ms through the fixture's own connection until
        // the sleep shows up, and gives up after about 5 seconds.
        while (Convert.ToInt64(await _fx.ScalarAsync("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE INFO LIKE 'SELECT SLEEP(10)%'")) == 0)
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "the sleep never started");
            await Task.Delay(50);
        }

        await _query.CancelRunningQueryAsync(_fx.ConnectionId);
        var result = await running;

        // Far less than the 10-second sleep, so the cancel must have stopped it.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8));
        var sleep = result.Statements[0];
        // An interrupted SLEEP either fails or returns 1, so either outcome shows that it was cut
        // short.
        Assert.True(!sleep.IsSuccess || Convert.ToInt64(sleep.Rows.Single()[0]) == 1, "the sleep ran to its end");
    }

    [Fact]
    public void The_statement_at_the_caret_spans_a_DELIMITER_block()
    {
        const string script = "SELECT 1;\nDELIMITER $$\nCREATE PROCEDURE p() BEGIN SELECT 2; SELECT 3; END$$\nDELIMITER ;\n  SELECT 4;  ";

        // A caret at 0 gives the first statement without its semicolon.
        Assert.Equal("SELECT 1", SqlScriptSplitter.StatementAt(script, 0));
        // A caret inside the procedure body gives the text of the whole DELIMITER block; splitting
        // that text again yields a single statement with the DELIMITER lines and $$ removed.
        var body = SqlScriptSplitter.StatementAt(script, script.IndexOf("SELECT 2"));
        Assert.Equal("CREATE PROCEDURE p() BEGIN SELECT 2; SELECT 3; END", Assert.Single(SqlScriptSplitter.Split(body)));
        // A caret at the very end, past the trailing spaces, still gives the last statement,
        // trimmed.
        Assert.Equal("SELECT 4", SqlScriptSplitter.StatementAt(script, script.Length));
    }

    [Fact]
    public async Task Explain_returns_the_plan_of_a_select_in_the_given_database()
    {
        await _fx.ExecAsync("CREATE TABLE q_plan (id INT PRIMARY KEY)");

        // The database is passed as its own argument, and the trailing semicolon in the SQL is
        // accepted.
        var result = await _query.ExplainAsync(_fx.ConnectionId, "SELECT * FROM q_plan WHERE id = 1;", _fx.Database);

        var plan = Assert.Single(result.Statements);
        Assert.True(plan.IsSuccess, plan.ErrorMessage);
        Assert.StartsWith("EXPLAIN SELECT", plan.SqlText);
        Assert.Contains("select_type", plan.ColumnNames);
        Assert.NotEmpty(plan.Rows);
    }

    [Fact]
    public async Task A_schema_change_run_here_drops_the_cached_table_list()
    {
        var metadata = _fx.Get<IMetadataService>();
        // This first listing fills the metadata cache for the scratch database.
        Assert.DoesNotContain(await metadata.GetTablesAsync(_fx.ConnectionId, _fx.Database), t => t.Name == "q_later");

        Assert.True((await RunAsync("CREATE TABLE q_later (id INT)")).IsSuccess);

        // The new table shows up only if running CREATE TABLE through the query service dropped
        // that cached list.
        Assert.Contains(await metadata.GetTablesAsync(_fx.ConnectionId, _fx.Database), t => t.Name == "q_later");
    }
}
