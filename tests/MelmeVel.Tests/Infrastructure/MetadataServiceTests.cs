/*
 * Integration tests for the metadata service. They read database lists, table columns, indexes and
 * foreign keys, views, routines, triggers and events, and CREATE scripts, from objects each test
 * creates in the fixture database. InvalidateCache is called after the DDL so that lists cached
 * earlier in the class do not hide the new objects, and the last test checks that caching
 * directly.
 */
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;

namespace MelmeVel.Tests.Infrastructure;

public class MetadataServiceTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _fx;
    private readonly IMetadataService _metadata;

    public MetadataServiceTests(ServerFixture fixture)
    {
        _fx = fixture;
        _metadata = fixture.Get<IMetadataService>();
    }

    [Fact]
    public async Task Databases_and_a_tables_keys_indexes_foreign_key_and_create_statement_are_read()
    {
        await _fx.ExecAsync(
            "CREATE TABLE m_parent (id INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(20) NOT NULL DEFAULT 'it''s', region CHAR(2) NOT NULL, " +
            "created DATETIME DEFAULT CURRENT_TIMESTAMP, UNIQUE KEY uq_region_code (region, code));" +
            "CREATE TABLE m_child (id INT AUTO_INCREMENT PRIMARY KEY, p_region CHAR(2), p_code VARCHAR(20), " +
            "CONSTRAINT fk_child_parent FOREIGN KEY (p_region, p_code) REFERENCES m_parent (region, code) ON UPDATE CASCADE ON DELETE SET NULL)");
        // Lists are cached per connection, so without this call a list read earlier would not show
        // the new tables.
        _metadata.InvalidateCache(_fx.ConnectionId);

        var databases = await _metadata.GetDatabasesAsync(_fx.ConnectionId);
        var ours = Assert.Single(databases, d => d.Name == _fx.Database);
        // The expected count is read from information_schema for the current database and base
        // tables only, instead of being a fixed number.
        var tableCount = Convert.ToInt32(await _fx.ScalarAsync(
            "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE'"));
        Assert.True(tableCount >= 2);
        Assert.Equal(tableCount, ours.TableCount);
        Assert.False(ours.IsSystemSchema);
        // information_schema must be listed and flagged as a system schema.
        Assert.True(Assert.Single(databases, d => d.Name == "information_schema").IsSystemSchema);

        var parent = await _metadata.GetTableDetailsAsync(_fx.ConnectionId, _fx.Database, "m_parent");
        Assert.NotNull(parent);
        Assert.Equal(new[] { "id", "code", "region", "created" }, parent.Columns.Select(c => c.Name));
        var id = parent.Columns[0];
        Assert.True(id.IsPrimaryKey && id.IsAutoIncrement && !id.IsNullable);
        var code = parent.Columns[1];
        // The default 'it''s' comes back as it's, with the SQL quoting removed, and is counted as
        // a literal, not an expression.
        Assert.Equal(("varchar", "varchar(20)", "it's", false, false), (code.DataType, code.ColumnType, code.DefaultValue, code.IsDefaultExpression, code.IsPrimaryKey));
        // created defaults to CURRENT_TIMESTAMP, which counts as an expression, and has no NOT
        // NULL.
        Assert.True(parent.Columns[3].IsNullable && parent.Columns[3].IsDefaultExpression);

        var primary = Assert.Single(parent.Indexes, i => i.IsPrimaryKey);
        Assert.Equal(IndexType.Primary, primary.IndexType);
        var unique = Assert.Single(parent.Indexes, i => i.Name == "uq_region_code");
        Assert.True(unique.IsUnique && !unique.IsPrimaryKey);
        // Index columns keep their declared order, numbered from 1.
        Assert.Equal(new[] { ("region", 1), ("code", 2) }, unique.Columns.Select(c => (c.ColumnName, c.SequenceInIndex)));

        var child = await _metadata.GetTableDetailsAsync(_fx.ConnectionId, _fx.Database, "m_child");
        var fk = Assert.Single(child!.ForeignKeys);
        // The foreign key reports the referenced schema and table and its ON UPDATE and ON DELETE
        // rules as text.
        Assert.Equal(("fk_child_parent", _fx.Database, "m_parent", "CASCADE", "SET NULL"), (fk.Name, fk.ReferencedSchema, fk.ReferencedTable, fk.OnUpdate, fk.OnDelete));
        Assert.Equal(new[] { "p_region", "p_code" }, fk.Columns);
        Assert.Equal(new[] { "region", "code" }, fk.ReferencedColumns);
        // A table that does not exist gives null, not an exception.
        Assert.Null(await _metadata.GetTableDetailsAsync(_fx.ConnectionId, _fx.Database, "m_missing"));

        var create = await _metadata.GetCreateStatementAsync(_fx.ConnectionId, _fx.Database, "m_child", ObjectType.Table);
        Assert.StartsWith("CREATE TABLE `m_child`", create);
        Assert.Contains("fk_child_parent", create);
        // For ObjectType.Database the database name is passed as both schema and object name, and
        // the script must contain it.
        Assert.Contains(_fx.Database, await _metadata.GetCreateStatementAsync(_fx.ConnectionId, _fx.Database, _fx.Database, ObjectType.Database));
    }

    [Fact]
    public async Task Views_routines_triggers_and_events_are_listed_and_scripted()
    {
        await _fx.ExecAsync(
            "CREATE TABLE o_log (id INT PRIMARY KEY, note TEXT);" +
            "CREATE VIEW o_view AS SELECT id FROM o_log;" +
            "CREATE PROCEDURE o_proc(IN a INT, OUT b VARCHAR(10)) BEGIN SET b = a; END;" +
            "CREATE FUNCTION o_func(x INT) RETURNS BIGINT DETERMINISTIC RETURN x * 2;" +
            "CREATE TRIGGER o_trig BEFORE INSERT ON o_log FOR EACH ROW SET NEW.note = 'x';" +
            "CREATE EVENT o_event ON SCHEDULE EVERY 2 HOUR ON COMPLETION PRESERVE DISABLE DO DELETE FROM o_log");
        var id = _fx.ConnectionId;
        var db = _fx.Database;
        _metadata.InvalidateCache(id);

        var view = Assert.Single(await _metadata.GetViewsAsync(id, db), v => v.Name == "o_view");
        // A view that selects one column from one table is expected to be reported as updatable.
        Assert.True(view.IsUpdatable);
        Assert.Contains("o_log", view.Definition);

        var routines = await _metadata.GetRoutinesAsync(id, db);
        var proc = Assert.Single(routines, r => r.Name == "o_proc");
        Assert.Equal(ObjectType.Procedure, proc.RoutineType);
        // Parameter types come back as the server's type text including display width, and
        // positions start at 1.
        Assert.Equal(new[] { ("a", "int(11)", 1), ("b", "varchar(10)", 2) }, proc.Parameters.Select(p => (p.Name, p.DataType, p.OrdinalPosition)));
        var func = Assert.Single(routines, r => r.Name == "o_func");
        // Functions report their return type and the DETERMINISTIC flag, and the single parameter
        // is x.
        Assert.Equal((ObjectType.Function, "bigint(20)", true), (func.RoutineType, func.ReturnType, func.IsDeterministic));
        Assert.Equal("x", Assert.Single(func.Parameters).Name);

        var trigger = Assert.Single(await _metadata.GetTriggersAsync(id, db));
        Assert.Equal(("o_trig", "o_log", "INSERT", "BEFORE"), (trigger.Name, trigger.TableName, trigger.Event, trigger.Timing));

        var ev = Assert.Single(await _metadata.GetEventsAsync(id, db));
        // EVERY 2 HOUR is split into value 2 and unit HOUR, and DISABLE and ON COMPLETION PRESERVE
        // come back as DISABLED and PRESERVE.
        Assert.Equal(("o_event", true, 2, "HOUR", "DISABLED", "PRESERVE"), (ev.Name, ev.IsRecurring, ev.IntervalValue, ev.IntervalUnit, ev.Status, ev.OnCompletion));

        Assert.Contains("VIEW `o_view`", await _metadata.GetCreateStatementAsync(id, db, "o_view", ObjectType.View));
        Assert.Contains("PROCEDURE `o_proc`", await _metadata.GetCreateStatementAsync(id, db, "o_proc", ObjectType.Procedure));
        Assert.Contains("FUNCTION `o_func`", await _metadata.GetCreateStatementAsync(id, db, "o_func", ObjectType.Function));
        // The pattern accepts the trigger name with or without a leading backtick.
        Assert.Matches("TRIGGER `?o_trig", await _metadata.GetCreateStatementAsync(id, db, "o_trig", ObjectType.Trigger));
        Assert.Contains("EVENT `o_event`", await _metadata.GetCreateStatementAsync(id, db, "o_event", ObjectType.Event));
    }

    [Fact]
    public async Task Lists_stay_cached_until_InvalidateCache_drops_them()
    {
        await _fx.ExecAsync("CREATE TABLE c_first (id INT)");
        _metadata.InvalidateCache(_fx.ConnectionId);
        // After invalidation the first read goes to the server and caches the list.
        Assert.Contains(await _metadata.GetTablesAsync(_fx.ConnectionId, _fx.Database), t => t.Name == "c_first");

        await _fx.ExecAsync("CREATE TABLE c_second (id INT)");
        // c_second exists on the server, but this read returns the cached list, so it is missing.
        Assert.DoesNotContain(await _metadata.GetTablesAsync(_fx.ConnectionId, _fx.Database), t => t.Name == "c_second");

        _metadata.InvalidateCache(_fx.ConnectionId);
        // Once the cache is dropped again, the next read fetches a fresh list that includes
        // c_second.
        Assert.Contains(await _metadata.GetTablesAsync(_fx.ConnectionId, _fx.Database), t => t.Name == "c_second");
    }
}
