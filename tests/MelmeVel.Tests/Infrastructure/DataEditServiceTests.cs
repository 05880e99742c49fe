/*
 * Integration tests for the row editing service in the fixture database. They cover filtered and
 * ordered paging, row counts, and insert, update and delete that find rows by key, with awkward
 * names and values that only survive if they are sent as parameters. Each test creates its own
 * table.
 */
using MelmeVel.Application.Interfaces;

namespace MelmeVel.Tests.Infrastructure;

public class DataEditServiceTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _fx;
    private readonly IDataEditService _edit;

    public DataEditServiceTests(ServerFixture fixture)
    {
        _fx = fixture;
        _edit = fixture.Get<IDataEditService>();
    }

    [Fact]
    public async Task Page_two_of_a_filtered_ordered_table_and_its_count()
    {
        await _fx.ExecAsync("CREATE TABLE d_people (id INT AUTO_INCREMENT PRIMARY KEY, age INT);" +
            "INSERT INTO d_people (age) VALUES (10), (35), (50), (31), (70), (20), (44), (38), (61)");
        // The filter ends in a -- comment, and the page and count below only come out right if
        // that comment does not swallow what the service adds after the filter.
        const string filter = "age >= 30 -- grown-ups only";

        // With page 2 and size 3, the ages of at least 30 sorted descending are 70, 61, 50, 44,
        // 38, 35, 31, so the second page holds 44, 38, 35.
        var page = await _edit.GetRowsAsync(_fx.ConnectionId, _fx.Database, "d_people", filter, "age DESC", 2, 3);
        var count = await _edit.GetRowCountAsync(_fx.ConnectionId, _fx.Database, "d_people", filter);

        var rows = Assert.Single(page.Statements);
        Assert.Equal(new[] { "id", "age" }, rows.ColumnNames);
        Assert.Equal(new object?[] { 44, 38, 35 }, rows.Rows.Select(r => r[1]));
        Assert.Equal(7, count);
        Assert.Equal(9, await _edit.GetRowCountAsync(_fx.ConnectionId, _fx.Database, "d_people", null));
    }

    [Fact]
    public async Task Insert_gets_the_key_then_update_and_delete_go_by_key_with_values_as_parameters()
    {
        // The name holds a space and a backtick, which is doubled inside the quotes; the service
        // receives it unescaped as "d it`ems".
        await _fx.ExecAsync("CREATE TABLE `d it``ems` (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(60), note VARCHAR(20))");
        var id = _fx.ConnectionId;
        var db = _fx.Database;
        // This value holds a quote and statement text, and it is stored verbatim only if the
        // service sends it as a parameter.
        const string tricky = "O'Brien'); DROP TABLE x; --";

        var first = await _edit.InsertRowAsync(id, db, "d it`ems", new Dictionary<string, object?> { ["name"] = tricky, ["note"] = null });
        var second = await _edit.InsertRowAsync(id, db, "d it`ems", new Dictionary<string, object?> { ["name"] = "b" });
        // InsertRowAsync returns the generated auto-increment key as a long.
        Assert.Equal((1L, 2L), (first, second));
        Assert.Equal(tricky, await _fx.ScalarAsync("SELECT name FROM `d it``ems` WHERE id = 1"));

        var key = new Dictionary<string, object?> { ["id"] = 2L };
        // In C# "\\'x" is backslash, quote, x, and it has to come back unchanged, with no
        // backslash escaping applied.
        await _edit.UpdateRowAsync(id, db, "d it`ems", key, new Dictionary<string, object?> { ["name"] = "\\'x", ["note"] = "n" });
        Assert.Equal("\\'x|n", await _fx.ScalarAsync("SELECT CONCAT(name, '|', note) FROM `d it``ems` WHERE id = 2"));

        await _edit.DeleteRowAsync(id, db, "d it`ems", key);
        Assert.Equal(1L, Convert.ToInt64(await _fx.ScalarAsync("SELECT COUNT(*) FROM `d it``ems`")));

        // Deleting a row that no longer exists is expected to throw InvalidOperationException, and
        // an empty key throws ArgumentException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _edit.DeleteRowAsync(id, db, "d it`ems", key));
        await Assert.ThrowsAsync<ArgumentException>(() => _edit.DeleteRowAsync(id, db, "d it`ems", new Dictionary<string, object?>()));
    }

    [Fact]
    public async Task An_update_sent_with_every_column_leaves_out_the_generated_ones()
    {
        await _fx.ExecAsync("CREATE TABLE d_gen (id INT PRIMARY KEY, a INT, twice INT AS (a * 2) VIRTUAL, next INT AS (a + 1) STORED);" +
            "INSERT INTO d_gen (id, a) VALUES (1, 5)");

        // twice and next are generated columns, so the update must leave them out. It sets a from
        // the string "6", and the server then recomputes twice as 12 and next as 7.
        await _edit.UpdateRowAsync(_fx.ConnectionId, _fx.Database, "d_gen", new Dictionary<string, object?> { ["id"] = 1 },
            new Dictionary<string, object?> { ["a"] = "6", ["twice"] = 10, ["next"] = 6 });

        Assert.Equal("6|12|7", await _fx.ScalarAsync("SELECT CONCAT_WS('|', a, twice, next) FROM d_gen"));
    }
}
