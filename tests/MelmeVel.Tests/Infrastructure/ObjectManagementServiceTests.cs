/*
 * Integration tests that drive IObjectManagementService against the class fixture's scratch
 * database and check each result through IMetadataService listings or through SQL run directly
 * with the fixture. Each test creates an object, then passes a changed model under the same name
 * to the same create-or-alter method so that it acts as an alter, reads the object back, and
 * finally drops it and expects an empty listing. The fixture and its scratch database last for the
 * whole class, so tables made with ExecAsync stay between tests; each test uses its own table-name
 * prefix so that these tables do not clash.
 */
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.Tests.Infrastructure;

public class ObjectManagementServiceTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _fx;
    private readonly IObjectManagementService _objects;
    private readonly IMetadataService _metadata;
    private readonly Guid _id;
    private readonly string _db;

    public ObjectManagementServiceTests(ServerFixture fixture)
    {
        _fx = fixture;
        _objects = fixture.Get<IObjectManagementService>();
        _metadata = fixture.Get<IMetadataService>();
        (_id, _db) = (fixture.ConnectionId, fixture.Database);
    }

    [Fact]
    public async Task A_view_is_created_altered_and_dropped()
    {
        await _fx.ExecAsync("CREATE TABLE v_src (id INT, flag INT)");
        Assert.Empty(await _metadata.GetViewsAsync(_id, _db));

        // The definition ends in a semicolon and sets no CheckOption; the listing then reports
        // NONE.
        await _objects.CreateOrAlterViewAsync(_id, _db, new ViewInfo { Name = "v_flags", Definition = "SELECT id FROM v_src;" });
        Assert.Equal("NONE", Assert.Single(await _metadata.GetViewsAsync(_id, _db)).CheckOption);

        // The same name again turns this into an alter; the lowercase "cascaded" comes back
        // upper-cased from the server.
        await _objects.CreateOrAlterViewAsync(_id, _db,
            new ViewInfo { Name = "v_flags", Definition = "SELECT id, flag FROM v_src WHERE flag = 1", CheckOption = "cascaded", SqlSecurity = "INVOKER" });
        var view = Assert.Single(await _metadata.GetViewsAsync(_id, _db));
        Assert.Equal(("CASCADED", "INVOKER"), (view.CheckOption, view.SqlSecurity));
        // The server stores the definition in its own form with backquoted identifiers, so the
        // check looks for "`flag` = 1" rather than the text that was sent.
        Assert.Contains("`flag` = 1", view.Definition);

        await _objects.DropViewAsync(_id, _db, "v_flags");
        Assert.Empty(await _metadata.GetViewsAsync(_id, _db));
    }

    [Fact]
    public async Task A_procedure_and_a_function_of_one_name_are_created_altered_and_dropped_apart()
    {
        await _fx.ExecAsync("CREATE TABLE r_log (n INT)");
        // The procedure and the function share one name; the server keeps procedures and functions
        // apart, so both can exist at once and each later call names its type.
        var proc = new RoutineInfo
        {
            Name = "r_calc", RoutineType = ObjectType.Procedure, Comment = "it's logged",
            Parameters = [new RoutineParameterInfo { Name = "n", DataType = "INT", OrdinalPosition = 1 }],
            Definition = "BEGIN SET @last = n; INSERT INTO r_log VALUES (n); END"
        };
        var func = new RoutineInfo
        {
            Name = "r_calc", RoutineType = ObjectType.Function, ReturnType = "INT", IsDeterministic = true, DataAccess = "NO SQL",
            Parameters = [new RoutineParameterInfo { Name = "x", DataType = "INT", OrdinalPosition = 1 }], Definition = "RETURN x * 2"
        };
        await _objects.CreateOrAlterRoutineAsync(_id, _db, proc);
        await _objects.CreateOrAlterRoutineAsync(_id, _db, func);
        // CALL reaches the procedure and inserts 5 into r_log; SELECT r_calc(5) reaches the
        // function, which gives 5 * 2 = 10.
        await _fx.ExecAsync("CALL r_calc(5)");
        Assert.Equal(10L, Convert.ToInt64(await _fx.ScalarAsync("SELECT r_calc(5)")));
        var listed = await _metadata.GetRoutinesAsync(_id, _db);
        var procedure = Assert.Single(listed, r => r.RoutineType == ObjectType.Procedure);
        // A parameter declared as INT reads back as int(11), the server's own spelling of the
        // type.
        Assert.Equal(("n", "int(11)", "it's logged"), (Assert.Single(procedure.Parameters).Name, procedure.Parameters[0].DataType, procedure.Comment));
        // `is var f` always matches, so the `: default` branch is never taken; the pattern only
        // binds the single function so that three of its fields fit into one tuple.
        Assert.Equal(("int(11)", true, "NO SQL"), Assert.Single(listed, r => r.RoutineType == ObjectType.Function) is var f ? (f.ReturnType, f.IsDeterministic, f.DataAccess) : default);

        // The altered procedure body has no BEGIN ... END wrapper and doubles the value it
        // inserts.
        proc.Definition = "INSERT INTO r_log VALUES (n * 2)";
        func.ReturnType = "BIGINT";
        func.Definition = "RETURN x * 3";
        await _objects.CreateOrAlterRoutineAsync(_id, _db, proc);
        await _objects.CreateOrAlterRoutineAsync(_id, _db, func);
        await _fx.ExecAsync("CALL r_calc(5)");
        // r_log now holds 5 from the first CALL and 10 from the second, so the sum is 15.
        Assert.Equal(15L, Convert.ToInt64(await _fx.ScalarAsync("SELECT SUM(n) FROM r_log")));
        // The altered function triples its argument: 5 * 3 = 15.
        Assert.Equal(15L, Convert.ToInt64(await _fx.ScalarAsync("SELECT r_calc(5)")));
        Assert.Equal("bigint(20)", Assert.Single(await _metadata.GetRoutinesAsync(_id, _db), r => r.RoutineType == ObjectType.Function).ReturnType);

        // A body the server rejects leaves the procedure as it was.
        proc.Definition = "INSERT INTO r_log VALUES (";
        // The server's MySqlException reaches the caller unwrapped.
        await Assert.ThrowsAsync<MySqlConnector.MySqlException>(() => _objects.CreateOrAlterRoutineAsync(_id, _db, proc));
        // The stored body is still the second version, the one that inserts n * 2.
        Assert.Contains("n * 2", await _metadata.GetCreateStatementAsync(_id, _db, "r_calc", ObjectType.Procedure));

        // A drop names both the object and its type, so only the procedure goes and the function
        // of the same name is left.
        await _objects.DropRoutineAsync(_id, _db, "r_calc", ObjectType.Procedure);
        Assert.Equal(ObjectType.Function, Assert.Single(await _metadata.GetRoutinesAsync(_id, _db)).RoutineType);
        await _objects.DropRoutineAsync(_id, _db, "r_calc", ObjectType.Function);
        Assert.Empty(await _metadata.GetRoutinesAsync(_id, _db));
    }

    [Fact]
    public async Task A_trigger_is_created_altered_and_dropped()
    {
        await _fx.ExecAsync("CREATE TABLE t_item (id INT, note VARCHAR(20))");
        var trigger = new TriggerInfo { Name = "t_note", TableName = "t_item", Timing = "BEFORE", Event = "INSERT", Statement = "SET NEW.note = 'ins'" };
        await _objects.CreateOrAlterTriggerAsync(_id, _db, trigger);
        await _fx.ExecAsync("INSERT INTO t_item (id) VALUES (1)");
        // The BEFORE INSERT trigger fills in note even though the INSERT leaves that column out.
        Assert.Equal("ins", await _fx.ScalarAsync("SELECT note FROM t_item"));
        Assert.Equal(("t_item", "INSERT"), Assert.Single(await _metadata.GetTriggersAsync(_id, _db)) is var t ? (t.TableName, t.Event) : default);

        // The event is given in lowercase and the body becomes a BEGIN ... END block; the listing
        // below reads the event back as UPDATE.
        trigger.Event = "update";
        trigger.Statement = "BEGIN SET NEW.note = 'upd'; END";
        await _objects.CreateOrAlterTriggerAsync(_id, _db, trigger);
        // The UPDATE fires the altered trigger, which overwrites the 'ins' that the insert trigger
        // stored earlier.
        await _fx.ExecAsync("UPDATE t_item SET id = 2");
        Assert.Equal("upd", await _fx.ScalarAsync("SELECT note FROM t_item"));
        Assert.Equal(("UPDATE", "BEFORE"), Assert.Single(await _metadata.GetTriggersAsync(_id, _db)) is var u ? (u.Event, u.Timing) : default);

        await _objects.DropTriggerAsync(_id, _db, "t_note");
        Assert.Empty(await _metadata.GetTriggersAsync(_id, _db));
    }

    [Fact]
    public async Task An_event_is_created_altered_and_dropped()
    {
        // A whole-second time, so it can be compared for exact equality after the round trip
        // through the server.
        var starts = new DateTime(2030, 1, 2, 3, 4, 5);
        // e_log is never created, yet the create succeeds, as the assertions after it require.
        var ev = new EventInfo
        {
            Name = "e_tick", IsRecurring = true, IntervalValue = 2, IntervalUnit = "hour", StartsAt = starts,
            OnCompletion = "PRESERVE", Status = "DISABLED", Statement = "DELETE FROM e_log"
        };
        await _objects.CreateOrAlterEventAsync(_id, _db, ev);
        var created = Assert.Single(await _metadata.GetEventsAsync(_id, _db));
        // The lowercase "hour" comes back as HOUR.
        Assert.Equal((true, 2, "HOUR", starts, "PRESERVE", "DISABLED"),
            (created.IsRecurring, created.IntervalValue, created.IntervalUnit, created.StartsAt, created.OnCompletion, created.Status));

        var at = new DateTime(2031, 6, 7, 8, 9, 10);
        // The event changes from recurring to one-time with ExecuteAt; ev still carries its
        // StartsAt and interval, and only the three fields below are checked.
        ev.IsRecurring = false;
        ev.ExecuteAt = at;
        ev.Status = "ENABLED";
        await _objects.CreateOrAlterEventAsync(_id, _db, ev);
        var altered = Assert.Single(await _metadata.GetEventsAsync(_id, _db));
        Assert.Equal((false, at, "ENABLED"), (altered.IsRecurring, altered.ExecuteAt, altered.Status));

        await _objects.DropEventAsync(_id, _db, "e_tick");
        Assert.Empty(await _metadata.GetEventsAsync(_id, _db));
    }
}
