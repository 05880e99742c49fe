/*
 * Integration tests for ISchemaComparisonService. Two named databases are built on the test
 * server, compared with CompareAsync, and the target is brought in line by applying the generated
 * script with ApplySynchronizationScriptAsync; a second compare must then find no changes. These
 * databases live outside the fixture's scratch database, so the class drops them by name around
 * each test. One test also checks CompareDataAsync, which pairs rows by primary key and counts
 * them.
 */
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Exceptions;

namespace MelmeVel.Tests.Infrastructure;

/// <summary>
/// As a test class, its IAsyncLifetime methods run before and after every test, so each test starts
/// without any of these databases.
/// </summary>
public class SchemaComparisonTests : IClassFixture<ServerFixture>, IAsyncLifetime
{
    /// <summary>
    /// All six databases are listed, so leftovers from any test, including one that failed, are
    /// removed.
    /// </summary>
    private const string Drop = "DROP DATABASE IF EXISTS mv7_cmp_src; DROP DATABASE IF EXISTS mv7_cmp_tgt; " +
        "DROP DATABASE IF EXISTS mv7_data_src; DROP DATABASE IF EXISTS mv7_data_tgt; " +
        "DROP DATABASE IF EXISTS mv7_alt_src; DROP DATABASE IF EXISTS mv7_alt_tgt;";
    private readonly ServerFixture _fx;
    private readonly ISchemaComparisonService _service;

    public SchemaComparisonTests(ServerFixture fixture)
    {
        _fx = fixture;
        _service = fixture.Get<ISchemaComparisonService>();
    }

    /// <summary>
    /// inDatabase: false runs the drops without first switching to the scratch database.
    /// </summary>
    public Task InitializeAsync() => _fx.ExecAsync(Drop, inDatabase: false);

    public Task DisposeAsync() => _fx.ExecAsync(Drop, inDatabase: false);

    [Fact]
    public async Task Two_schemas_differing_in_a_column_a_table_and_a_view_are_equal_after_the_script_is_applied()
    {
        // Runs as one command; USE switches between the two databases. The source alone has
        // orders, touch and tidy, the target alone has leftover and old_col, and people and the
        // view named differ.
        await _fx.ExecAsync(
            "CREATE DATABASE mv7_cmp_src; USE mv7_cmp_src;" +
            "CREATE TABLE people (id INT PRIMARY KEY, name VARCHAR(50) NOT NULL, email VARCHAR(100), KEY ix_name (name));" +
            "CREATE TABLE orders (id INT PRIMARY KEY, person_id INT, CONSTRAINT fk_person FOREIGN KEY (person_id) REFERENCES people (id));" +
            "CREATE TABLE same (id INT PRIMARY KEY);" +
            "CREATE VIEW named AS SELECT id, name FROM people WHERE name <> '';" +
            "CREATE PROCEDURE touch() BEGIN UPDATE people SET name = name; SELECT 1; END;" +
            "CREATE EVENT tidy ON SCHEDULE EVERY 1 DAY DISABLE DO DELETE FROM orders;" +
            "CREATE DATABASE mv7_cmp_tgt; USE mv7_cmp_tgt;" +
            "CREATE TABLE people (id INT PRIMARY KEY, old_col INT, name VARCHAR(20));" +
            "CREATE TABLE leftover (id INT);" +
            "CREATE TABLE same (id INT PRIMARY KEY);" +
            "CREATE VIEW named AS SELECT id FROM people;" +
            "INSERT INTO people VALUES (1, 5, 'ann')", inDatabase: false);
        var request = new SchemaCompareRequestDto
        {
            SourceConnectionId = _fx.ConnectionId,
            SourceSchema = "mv7_cmp_src",
            TargetConnectionId = _fx.ConnectionId,
            TargetSchema = "mv7_cmp_tgt"
        };

        var diff = await _service.CompareAsync(request);
        // Unchanged objects are listed as well; the four tables come first in name order, followed
        // by the procedure, the view and the event.
        Assert.Equal(
            new[] { "Table leftover Removed", "Table orders Added", "Table people Modified", "Table same Unchanged",
                "Procedure touch Added", "View named Modified", "Event tidy Added" },
            diff.ObjectDiffs.Select(d => $"{d.ObjectType} {d.ObjectName} {d.ChangeType}"));
        // Seven entries minus the one unchanged table leaves 6.
        Assert.Equal(6, diff.ChangedObjectCount);
        var people = diff.ObjectDiffs.Single(d => d.ObjectName == "people");
        Assert.Contains("Column old_col removed", people.DetailedChanges);
        Assert.Contains("Column email added: `email` varchar(100) DEFAULT NULL", people.DetailedChanges);
        // The target's definition stands left of "->" and the source's on the right, so each
        // change describes what the target has to become.
        Assert.Contains("Column name changed: `name` varchar(20) DEFAULT NULL -> `name` varchar(50) NOT NULL", people.DetailedChanges);
        Assert.Contains("Index ix_name added: KEY `ix_name` (`name`)", people.DetailedChanges);
        var view = diff.ObjectDiffs.Single(d => d.ObjectName == "named");
        Assert.Contains("`name`", view.SourceDefinition);
        Assert.DoesNotContain("`name`", view.TargetDefinition);
        Assert.StartsWith("-- Makes", diff.SynchronizationScript);

        await _service.ApplySynchronizationScriptAsync(_fx.ConnectionId, diff.SynchronizationScript!);

        var again = await _service.CompareAsync(request);
        Assert.Equal(0, again.ChangedObjectCount);
        Assert.Null(again.SynchronizationScript);
        // Row 1 and its value survive the sync, so people is altered rather than dropped and
        // recreated.
        Assert.Equal("ann", await _fx.ScalarAsync("SELECT name FROM mv7_cmp_tgt.people WHERE id = 1"));

        // The error names the failing statement by its position from 1: USE is statement 1 and the
        // ALTER is statement 2.
        var error = await Assert.ThrowsAsync<SchemaException>(() =>
            _service.ApplySynchronizationScriptAsync(_fx.ConnectionId, "USE mv7_cmp_tgt;\nALTER TABLE missing ADD c INT;"));
        Assert.Contains("Statement 2", error.Message);
        // Comparing against a source schema that does not exist also raises SchemaException.
        await Assert.ThrowsAsync<SchemaException>(() => _service.CompareAsync(new SchemaCompareRequestDto
        {
            SourceConnectionId = _fx.ConnectionId,
            SourceSchema = "mv7_cmp_none",
            TargetConnectionId = _fx.ConnectionId,
            TargetSchema = "mv7_cmp_tgt"
        }));
    }

    [Fact]
    public async Task Column_order_keys_constraints_and_options_of_a_table_are_scripted_too()
    {
        // child differs in column order, primary key, the columns of ix_bc, the foreign key's ON
        // DELETE rule, the check condition and the table comment; parent lacks uq_code; only the
        // target has the trigger gone.
        await _fx.ExecAsync(
            "CREATE DATABASE mv7_alt_src; USE mv7_alt_src;" +
            "CREATE TABLE parent (id INT PRIMARY KEY, code CHAR(3), UNIQUE KEY uq_code (code));" +
            "CREATE TABLE child (a INT NOT NULL AUTO_INCREMENT, b INT, c VARCHAR(5), p INT, PRIMARY KEY (a), KEY ix_bc (b, c), " +
            "CONSTRAINT fk_p FOREIGN KEY (p) REFERENCES parent (id) ON DELETE CASCADE, CONSTRAINT chk_b CHECK (b > 0)) COMMENT 'src';" +
            "CREATE DATABASE mv7_alt_tgt; USE mv7_alt_tgt;" +
            "CREATE TABLE parent (id INT PRIMARY KEY, code CHAR(3));" +
            "CREATE TABLE child (c VARCHAR(5), b INT NOT NULL, a INT NOT NULL, p INT, PRIMARY KEY (a, b), KEY ix_bc (c), " +
            "CONSTRAINT fk_p FOREIGN KEY (p) REFERENCES parent (id), CONSTRAINT chk_b CHECK (b > 1));" +
            "CREATE TRIGGER gone BEFORE INSERT ON child FOR EACH ROW SET NEW.b = 1;", inDatabase: false);
        // Views, routines and events are switched off, yet the trigger is still compared, as the
        // expected list shows.
        var request = new SchemaCompareRequestDto
        {
            SourceConnectionId = _fx.ConnectionId,
            SourceSchema = "mv7_alt_src",
            TargetConnectionId = _fx.ConnectionId,
            TargetSchema = "mv7_alt_tgt",
            CompareViews = false,
            CompareRoutines = false,
            CompareEvents = false
        };

        var diff = await _service.CompareAsync(request);
        Assert.Equal(new[] { "child Modified", "parent Modified", "gone Removed" }, diff.ObjectDiffs.Select(d => $"{d.ObjectName} {d.ChangeType}"));
        // The first entry is child, as the assertion above fixes.
        var child = diff.ObjectDiffs[0].DetailedChanges;
        Assert.Contains("Column order differs", child);
        Assert.Contains(child, c => c.StartsWith("Index PRIMARY changed"));
        Assert.Contains(child, c => c.StartsWith("Constraint fk_p changed"));
        Assert.Contains(child, c => c.StartsWith("Constraint chk_b changed"));
        Assert.Contains(child, c => c.StartsWith("Table options changed"));

        await _service.ApplySynchronizationScriptAsync(_fx.ConnectionId, diff.SynchronizationScript!);
        Assert.Equal(0, (await _service.CompareAsync(request)).ChangedObjectCount);
    }

    [Fact]
    public async Task Rows_are_paired_by_primary_key_and_counted()
    {
        // Key (id, k): (1,'a') matches; (1,'b') differs in v; (2,'a') matches even with its NULL
        // and zero date; (3,'a') exists only in the source and (4,'a') only in the target. That
        // gives the counts 1, 1, 1 and 2.
        await _fx.ExecAsync(
            "CREATE DATABASE mv7_data_src; CREATE DATABASE mv7_data_tgt;" +
            "CREATE TABLE mv7_data_src.pairs (id INT, k CHAR(2), v VARCHAR(10), d DATETIME, PRIMARY KEY (id, k));" +
            "CREATE TABLE mv7_data_tgt.pairs LIKE mv7_data_src.pairs;" +
            "INSERT INTO mv7_data_src.pairs VALUES (1, 'a', 'same', '2024-01-01'), (1, 'b', 'old', NULL), (2, 'a', NULL, '0000-00-00'), (3, 'a', 'x', NULL);" +
            "INSERT INTO mv7_data_tgt.pairs VALUES (1, 'a', 'same', '2024-01-01'), (1, 'b', 'new', NULL), (2, 'a', NULL, '0000-00-00'), (4, 'a', 'y', NULL);" +
            "CREATE TABLE mv7_data_src.nokey (v INT); CREATE TABLE mv7_data_tgt.nokey (v INT);", inDatabase: false);

        var result = await _service.CompareDataAsync(_fx.ConnectionId, "mv7_data_src", _fx.ConnectionId, "mv7_data_tgt", "pairs");

        // The key columns come back in key order.
        Assert.Equal(new[] { "id", "k" }, result.KeyColumns);
        Assert.Equal((1L, 1L, 1L, 2L), (result.RowsOnlyInSource, result.RowsOnlyInTarget, result.RowsDifferent, result.RowsIdentical));
        // A table without a primary key cannot be paired and raises SchemaException.
        await Assert.ThrowsAsync<SchemaException>(() =>
            _service.CompareDataAsync(_fx.ConnectionId, "mv7_data_src", _fx.ConnectionId, "mv7_data_tgt", "nokey"));
    }
}
