/*
 * Integration tests for backup and restore against a live server through the shared ServerFixture.
 * Before each test, InitializeAsync builds a fresh source database, mv7_bk_src. It holds edge-case
 * values (quotes, comment and DELIMITER text, binary, Unicode, NULLs, a generated column), plus a
 * view, a procedure, an event, and a trigger made through the object management service. Tests
 * back up to files in a temporary folder, restore under another name through TargetSchemaOverride,
 * and compare rows and objects with SQL via ScalarAsync. Progress lines are collected by Log for
 * assertions, and DisposeAsync drops all four databases and the folder.
 */
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Models;

namespace MelmeVel.Tests.Infrastructure;

public class BackupRestoreTests : IClassFixture<ServerFixture>, IAsyncLifetime
{
    /// <summary>
    /// These are all the databases a test may create; DropAllAsync drops each of them before and
    /// after every test, so leftovers from an aborted run do not break the next one.
    /// </summary>
    private static readonly string[] Databases = { "mv7_bk_src", "mv7_bk_copy", "mv7_bk_stop", "mv7_bk_go" };
    private readonly ServerFixture _fx;
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temporary folder and
    /// files never collide.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("mv7-backup-").FullName;

    public BackupRestoreTests(ServerFixture fixture) => _fx = fixture;

    public async Task InitializeAsync()
    {
        // Dropping first keeps CREATE DATABASE below from failing on a database left behind by an
        // interrupted run.
        await DropAllAsync();
        // The script switches to mv7_bk_src with USE, so the tables, view, procedure and event are
        // all created there.
        await _fx.ExecAsync(
            "CREATE DATABASE mv7_bk_src; USE mv7_bk_src;" +
            "CREATE TABLE items (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(100), data VARBINARY(16), price DECIMAL(10,2), " +
            "made DATETIME(3), note TEXT, doubled INT AS (id * 2) VIRTUAL);" +
            "INSERT INTO items (id, name, data, price, made, note) VALUES " +
            "(1, 'it''s a \"quote\"; -- no comment', 0x00FF0A275C, 12.50, '2024-02-29 13:45:01.123', 'back\\\\slash\\nnew line\\0nul')," +
            "(2, NULL, NULL, NULL, NULL, 'ünïcödé ✓ 𝄞 şğ')," +
            "(3, '/* x */ DELIMITER ;;', '', -0.01, '1999-12-31 23:59:59', '');" +
            "CREATE TABLE flags (id INT PRIMARY KEY, t TINYINT(1), g CHAR(36));" +
            "INSERT INTO flags VALUES (1, 5, 'abc'), (2, -1, 'A1B2C3D4-E5F6-4711-8899-AABBCCDDEEFF');" +
            "CREATE VIEW item_names AS SELECT id, name FROM items;" +
            "CREATE PROCEDURE count_items(OUT n INT) BEGIN SELECT COUNT(*) INTO n FROM items; END;" +
            "CREATE EVENT purge_items ON SCHEDULE EVERY 1 DAY DISABLE DO DELETE FROM items WHERE id < 0", inDatabase: false);
        // Made as the trigger editor makes it, so the restore under another name shows it is not tied to this database.
        await _fx.Get<IObjectManagementService>().CreateOrAlterTriggerAsync(_fx.ConnectionId, "mv7_bk_src", new TriggerInfo
        {
            Name = "items_note", TableName = "items", Timing = "BEFORE", Event = "INSERT",
            Statement = "BEGIN IF NEW.note IS NULL THEN SET NEW.note = 'auto'; END IF; END"
        });
    }

    public async Task DisposeAsync()
    {
        await DropAllAsync();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task A_compressed_backup_restored_under_another_name_has_the_same_rows_and_objects()
    {
        var path = Path.Combine(_folder, "backup.sql");
        var backupLog = new Log();
        await _fx.Get<IBackupService>().BackupAsync(new BackupRequestDto
        {
            ConnectionId = _fx.ConnectionId,
            Schemas = new[] { "mv7_bk_src" },
            DestinationPath = path
        }, backupLog);
        // 0x1F 0x8B are the gzip magic bytes, so the default backup, which sets no Compress, is
        // shown to be compressed.
        Assert.Equal(new byte[] { 0x1F, 0x8B }, File.ReadAllBytes(path)[..2]);
        // The backup log is expected to report each table together with its row count.
        Assert.Contains("Table mv7_bk_src.items: 3 rows.", backupLog.Lines);

        // A row added after the backup stays in the source: the restore must not run there.
        await _fx.ExecAsync("INSERT INTO mv7_bk_src.items (id, note) VALUES (10, 'later')", inDatabase: false);
        var restoreLog = new Log();
        await _fx.Get<IRestoreService>().RestoreAsync(new RestoreRequestDto
        {
            ConnectionId = _fx.ConnectionId,
            SourcePath = path,
            TargetSchemaOverride = "mv7_bk_copy"
        }, restoreLog);
        // The summary line has to end in " 0 failed." so that no statement of the restore was
        // skipped.
        Assert.Contains(restoreLog.Lines, l => l.StartsWith("Restore finished") && l.EndsWith(" 0 failed."));

        // The source has 4 rows (the 3 backed up plus the one added later) and the copy has 3,
        // which shows the restore wrote only to mv7_bk_copy.
        Assert.Equal(4L, await ScalarAsync("SELECT COUNT(*) FROM mv7_bk_src.items"));
        Assert.Equal(3L, await ScalarAsync("SELECT COUNT(*) FROM mv7_bk_copy.items"));
        // Null-safe <=> lets the NULL row match, and BINARY keeps the collation from ignoring case
        // or accent differences. All 3 rows must agree in every column, including the generated
        // doubled.
        Assert.Equal(3L, await ScalarAsync(
            "SELECT COUNT(*) FROM mv7_bk_src.items a JOIN mv7_bk_copy.items b ON a.id = b.id AND BINARY a.name <=> BINARY b.name " +
            "AND a.data <=> b.data AND a.price <=> b.price AND a.made <=> b.made AND BINARY a.note <=> BINARY b.note AND a.doubled = b.doubled"));
        Assert.Equal(2L, await ScalarAsync(
            "SELECT COUNT(*) FROM mv7_bk_src.flags a JOIN mv7_bk_copy.flags b ON a.id = b.id AND a.t = b.t AND BINARY a.g = BINARY b.g"));
        Assert.Equal(3L, await ScalarAsync("SELECT COUNT(*) FROM mv7_bk_copy.item_names"));
        // The names of views, routines, triggers and events in the copy are joined in binary
        // order, and all four must be present under the new database.
        Assert.Equal("count_items,item_names,items_note,purge_items", await ScalarAsync(
            "SELECT GROUP_CONCAT(n ORDER BY BINARY n) FROM (" +
            "SELECT TABLE_NAME n FROM information_schema.VIEWS WHERE TABLE_SCHEMA = 'mv7_bk_copy' UNION ALL " +
            "SELECT ROUTINE_NAME FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = 'mv7_bk_copy' UNION ALL " +
            "SELECT TRIGGER_NAME FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = 'mv7_bk_copy' UNION ALL " +
            "SELECT EVENT_NAME FROM information_schema.EVENTS WHERE EVENT_SCHEMA = 'mv7_bk_copy') o"));
        // This insert gives no note, so the restored BEFORE INSERT trigger should set it to
        // 'auto', which shows the trigger works in the new database.
        await _fx.ExecAsync("INSERT INTO mv7_bk_copy.items (id) VALUES (20)", inDatabase: false);
        Assert.Equal("auto", await ScalarAsync("SELECT note FROM mv7_bk_copy.items WHERE id = 20"));
    }

    [Fact]
    public async Task Scopes_choose_what_a_plain_backup_holds()
    {
        // Local helper that writes an uncompressed backup of the given scope, without DROP
        // statements, to a file named after the scope, and returns the file text.
        async Task<string> BackupAsync(BackupScope scope, params string[] tables)
        {
            var path = Path.Combine(_folder, scope + ".sql");
            await _fx.Get<IBackupService>().BackupAsync(new BackupRequestDto
            {
                ConnectionId = _fx.ConnectionId,
                Scope = scope,
                Schemas = new[] { "mv7_bk_src" },
                Tables = tables,
                DestinationPath = path,
                Compress = false,
                AddDropStatements = false
            });
            return File.ReadAllText(path);
        }

        var structure = await BackupAsync(BackupScope.StructureOnly);
        Assert.Contains("CREATE TABLE `items`", structure);
        Assert.Contains("CREATE PROCEDURE `count_items`", structure);
        Assert.DoesNotContain("INSERT INTO", structure);
        // AddDropStatements is false, so no DROP may appear, and structure scripts are also
        // expected to leave out DEFINER= clauses.
        Assert.DoesNotContain("DROP ", structure);
        Assert.DoesNotContain("DEFINER=", structure);

        var data = await BackupAsync(BackupScope.DataOnly);
        // The INSERT column list leaves out the generated doubled column.
        Assert.Contains("INSERT INTO `items` (`id`, `name`, `data`, `price`, `made`, `note`) VALUES", data);
        Assert.Contains("(2, NULL, NULL, NULL, NULL, 'ünïcödé ✓ 𝄞 şğ')", data);
        // This is a verbatim string. Binary data is written as hex, DECIMAL as a quoted string,
        // DATETIME(3) keeps its milliseconds, and backslash, newline and NUL become escape
        // sequences.
        Assert.Contains(@"0x00FF0A275C, '12.50', '2024-02-29 13:45:01.123', 'back\\slash\nnew line\0nul')", data);
        Assert.DoesNotContain("CREATE TABLE", data);

        // The SelectedTables scope with items keeps that table and its trigger but not the view or
        // the procedure.
        var tables = await BackupAsync(BackupScope.SelectedTables, "items");
        Assert.Contains("CREATE TABLE `items`", tables);
        Assert.Contains("items_note", tables);
        Assert.DoesNotContain("count_items", tables);
        Assert.DoesNotContain("item_names", tables);
    }

    [Fact]
    public async Task A_bad_statement_stops_the_restore_or_is_skipped_when_StopOnFirstError_is_off()
    {
        // The handmade script exercises statement splitting: semicolons inside quotes and
        // comments, all three comment styles, a DELIMITER block, and an INSERT into a table that
        // does not exist.
        var path = Path.Combine(_folder, "handmade.sql");
        await File.WriteAllTextAsync(path,
            "-- handmade dump\nCREATE TABLE t (id INT PRIMARY KEY, s VARCHAR(50));\n" +
            "INSERT INTO t VALUES (1, 'a;b -- c'), (2, \"x'y\\\";\"); # comment ; here\n" +
            "INSERT INTO missing_table VALUES (1);\n/* block ; comment */\n" +
            "DELIMITER //\nCREATE PROCEDURE p() BEGIN INSERT INTO t VALUES (3, 'p'); SELECT 1; END//\nDELIMITER ;\n" +
            "INSERT INTO t VALUES (4, 'after')");
        // Builds a restore of the handmade file into the given database, dropping existing objects
        // first, with StopOnFirstError as passed in.
        RestoreRequestDto Request(string schema, bool stop) =>
            new() { ConnectionId = _fx.ConnectionId, SourcePath = path, TargetSchemaOverride = schema, StopOnFirstError = stop, DropExistingObjects = true };
        var restore = _fx.Get<IRestoreService>();

        // With StopOnFirstError on, the missing-table insert throws a BackupException naming the
        // table. The statements before it stay applied, so rows 1 and 2 exist.
        var error = await Assert.ThrowsAsync<BackupException>(() => restore.RestoreAsync(Request("mv7_bk_stop", true)));
        Assert.Contains("missing_table", error.Message);
        Assert.Equal("1,2", await ScalarAsync("SELECT GROUP_CONCAT(id ORDER BY id) FROM mv7_bk_stop.t"));

        // The second run drops the table and procedure of the first before creating them again.
        for (var run = 0; run < 2; run++)
        {
            var log = new Log();
            await restore.RestoreAsync(Request("mv7_bk_go", false), log);
            Assert.Contains(log.Lines, l => l.Contains("missing_table") && l.EndsWith("skipped."));
            // Of the five statements, four succeed and the missing_table insert fails. The second
            // loop run gives the same counts because DropExistingObjects clears the first run's
            // table and procedure.
            Assert.Equal("Restore finished: 4 statements run, 1 failed.", log.Lines[^1]);
        }

        // Row 3 is absent because procedure p is only created, never called. The semicolons and
        // comment markers inside the quoted values are stored unchanged.
        Assert.Equal("1 a;b -- c,2 x'y\";,4 after", await ScalarAsync("SELECT GROUP_CONCAT(id, ' ', s ORDER BY id) FROM mv7_bk_go.t"));
        Assert.Equal(1L, await ScalarAsync("SELECT COUNT(*) FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = 'mv7_bk_go' AND ROUTINE_NAME = 'p'"));
    }

    private async Task<object?> ScalarAsync(string sql)
    {
        var value = await _fx.ScalarAsync(sql);
        // Numeric results come back as several CLR types, so int, long, ulong and decimal are
        // folded into long to compare with long literals; other values, such as strings, pass
        // through as they are.
        return value is int or long or ulong or decimal ? Convert.ToInt64(value) : value;
    }

    /// <summary>
    /// Joins a DROP DATABASE IF EXISTS statement for each name into one batch.
    /// </summary>
    private Task DropAllAsync() => _fx.ExecAsync(string.Concat(Databases.Select(d => $"DROP DATABASE IF EXISTS {d};")), inDatabase: false);

    /// <summary>Keeps progress messages as they are reported, on the reporting thread.</summary>
    private sealed class Log : IProgress<string>
    {
        /// <summary>
        /// Lines are kept in report order, and tests read the summary with [^1].
        /// </summary>
        public List<string> Lines { get; } = new();

        public void Report(string value) => Lines.Add(value);
    }
}
