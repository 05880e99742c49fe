/*
 * Builds DDL for views, stored routines, triggers and scheduled events, and hands it to the shared
 * DdlText runner for one schema of a connection. Each public method checks the object's name
 * through the identifier validator before building any statement. Keyword options go through
 * DdlText.OneOf with their allowed values, and blank required text throws a ValidationException.
 * Views use CREATE OR REPLACE, and events choose CREATE or ALTER after looking the event up in
 * information_schema. Routines and triggers go through ReplaceAsync, which reads the current
 * definition first so it can run it again if the new text is rejected.
 */
using System.Globalization;
using MelmeVel.Application.Interfaces;
using MelmeVel.Application.Validators;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Models;
using MelmeVel.Core.Security;
using MelmeVel.Infrastructure.Connections;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Creates, alters and drops views, routines, triggers and events. Names are checked and escaped,
/// keyword options come from fixed lists, and the text the user wrote (SELECT, body, statement,
/// parameter and return types) runs as given, inside the schema.
/// </summary>
public sealed class ObjectManagementService : IObjectManagementService
{
    /// <summary>
    /// The allowed values passed to DdlText.OneOf for a recurring event's interval unit; the chosen
    /// unit is written into the EVERY clause.
    /// </summary>
    private static readonly string[] IntervalUnits =
    [
        "YEAR", "QUARTER", "MONTH", "DAY", "HOUR", "MINUTE", "WEEK", "SECOND", "YEAR_MONTH", "DAY_HOUR", "DAY_MINUTE",
        "DAY_SECOND", "HOUR_MINUTE", "HOUR_SECOND", "MINUTE_SECOND"
    ];

    /// <summary>
    /// The factory opens the session for the event lookup and is handed on to DdlText.RunAsync; the
    /// metadata service supplies the prior definition read in ReplaceAsync.
    /// </summary>
    private readonly MySqlConnectionFactory _factory;
    private readonly IMetadataService _metadata;
    private readonly IdentifierNameValidator _names;

    public ObjectManagementService(MySqlConnectionFactory factory, IMetadataService metadata, IdentifierNameValidator names)
    {
        _factory = factory;
        _metadata = metadata;
        _names = names;
    }

    public Task CreateOrAlterViewAsync(Guid connectionId, string schema, ViewInfo view, CancellationToken cancellationToken = default)
    {
        // The name is checked before any option or text is read.
        _names.RequireName(view.Name, "View name");
        // A final semicolon would end the statement before the CHECK OPTION clause.
        var select = Required(view.Definition, "View definition").TrimEnd().TrimEnd(';');
        var security = DdlText.OneOf(view.SqlSecurity, "SQL security", "DEFINER", "INVOKER");
        // The value OneOf returns is spliced into the statement; NONE leaves the WITH clause out
        // entirely.
        var check = DdlText.OneOf(view.CheckOption, "Check option", "NONE", "LOCAL", "CASCADED");
        // One CREATE OR REPLACE serves both a new and a changed view, e.g. INVOKER and LOCAL give
        // 'CREATE OR REPLACE SQL SECURITY INVOKER VIEW <schema.view> AS SELECT 1 WITH LOCAL CHECK
        // OPTION'.
        return RunAsync(connectionId, schema, cancellationToken,
            $"CREATE OR REPLACE SQL SECURITY {security} VIEW {Name(schema, view.Name)} AS {select}" +
            (check == "NONE" ? string.Empty : $" WITH {check} CHECK OPTION"));
    }

    /// <summary>
    /// There is no IF EXISTS, so a missing view comes back as a server error from the runner.
    /// </summary>
    public Task DropViewAsync(Guid connectionId, string schema, string viewName, CancellationToken cancellationToken = default) =>
        RunAsync(connectionId, schema, cancellationToken, "DROP VIEW " + Name(schema, viewName));

    public Task CreateOrAlterRoutineAsync(Guid connectionId, string schema, RoutineInfo routine, CancellationToken cancellationToken = default)
    {
        _names.RequireName(routine.Name, "Routine name");
        // Any type other than Procedure or Function throws a ValidationException here, before
        // parameters are read.
        var kind = RoutineKeyword(routine.RoutineType);
        var parameters = new List<string>();
        // Parameters are written in OrdinalPosition order. Each name is validated with the names
        // before it in the list as given (not in ordinal order) as the third argument. Its type
        // text is used as written.
        foreach (var parameter in routine.Parameters.OrderBy(p => p.OrdinalPosition))
        {
            _names.RequireName(parameter.Name, "Parameter name", routine.Parameters.TakeWhile(p => p != parameter).Select(p => p.Name));
            parameters.Add(SqlIdentifierEscaper.EscapeIdentifier(parameter.Name) + " " + Required(parameter.DataType, $"Type of parameter '{parameter.Name}'"));
        }

        // Only a function gets a RETURNS clause; a procedure's ReturnType is not read.
        var returns = routine.RoutineType == ObjectType.Function ? " RETURNS " + Required(routine.ReturnType, "Return type") : string.Empty;
        var access = DdlText.OneOf(routine.DataAccess, "Data access", "CONTAINS SQL", "NO SQL", "READS SQL DATA", "MODIFIES SQL DATA");
        var security = DdlText.OneOf(routine.SqlSecurity, "SQL security", "DEFINER", "INVOKER");
        // An empty comment adds no clause; any other comment is quoted by SqlScriptText.Quote.
        var comment = string.IsNullOrEmpty(routine.Comment) ? string.Empty : " COMMENT " + SqlScriptText.Quote(routine.Comment);
        var body = Required(routine.Definition, "Routine body");
        var name = Name(schema, routine.Name);
        // Routines are dropped and created again through ReplaceAsync, with the body after a
        // newline, e.g. 'CREATE FUNCTION <name>(<a> INT) RETURNS INT DETERMINISTIC NO SQL SQL
        // SECURITY DEFINER' followed by the body text.
        return ReplaceAsync(connectionId, schema, routine.Name, routine.RoutineType, cancellationToken,
            $"DROP {kind} IF EXISTS {name}",
            $"CREATE {kind} {name}({string.Join(", ", parameters)}){returns} {(routine.IsDeterministic ? "" : "NOT ")}DETERMINISTIC " +
            $"{access} SQL SECURITY {security}{comment}\n{body}");
    }

    /// <summary>
    /// The type is needed because procedures and functions are dropped with different keywords.
    /// </summary>
    public Task DropRoutineAsync(Guid connectionId, string schema, string routineName, ObjectType routineType, CancellationToken cancellationToken = default) =>
        RunAsync(connectionId, schema, cancellationToken, $"DROP {RoutineKeyword(routineType)} {Name(schema, routineName)}");

    public Task CreateOrAlterTriggerAsync(Guid connectionId, string schema, TriggerInfo trigger, CancellationToken cancellationToken = default)
    {
        _names.RequireName(trigger.Name, "Trigger name");
        var timing = DdlText.OneOf(trigger.Timing, "Trigger timing", "BEFORE", "AFTER");
        var action = DdlText.OneOf(trigger.Event, "Trigger event", "INSERT", "UPDATE", "DELETE");
        // The table is escaped as a bare identifier, so it resolves in the session's current
        // database.
        var table = SqlIdentifierEscaper.EscapeIdentifier(Required(trigger.TableName, "Trigger table"));
        var body = Required(trigger.Statement, "Trigger statement");
        // The server keeps this text as written, and backups and sync scripts reuse it, so the
        // trigger and its table are named without the database (the session is in it).
        return ReplaceAsync(connectionId, schema, trigger.Name, ObjectType.Trigger, cancellationToken,
            $"DROP TRIGGER IF EXISTS {Name(schema, trigger.Name)}",
            $"CREATE TRIGGER {SqlIdentifierEscaper.EscapeIdentifier(trigger.Name)} {timing} {action} ON {table} FOR EACH ROW\n{body}");
    }

    public Task DropTriggerAsync(Guid connectionId, string schema, string triggerName, CancellationToken cancellationToken = default) =>
        RunAsync(connectionId, schema, cancellationToken, "DROP TRIGGER " + Name(schema, triggerName));

    public async Task CreateOrAlterEventAsync(Guid connectionId, string schema, EventInfo eventInfo, CancellationToken cancellationToken = default)
    {
        _names.RequireName(eventInfo.Name, "Event name");
        string schedule;
        // A recurring schedule needs IntervalValue, and StartsAt and EndsAt add clauses only when
        // set; a one-time event needs ExecuteAt instead.
        if (eventInfo.IsRecurring)
        {
            var every = eventInfo.IntervalValue ?? throw new ValidationException("A recurring event needs an interval.");
            // For example, value 5 with unit HOUR and no start or end gives 'EVERY 5 HOUR'.
            schedule = $"EVERY {every.ToString(CultureInfo.InvariantCulture)} {DdlText.OneOf(eventInfo.IntervalUnit, "Interval unit", IntervalUnits)}" +
                (eventInfo.StartsAt is { } starts ? " STARTS " + Timestamp(starts) : string.Empty) +
                (eventInfo.EndsAt is { } ends ? " ENDS " + Timestamp(ends) : string.Empty);
        }
        else
        {
            schedule = "AT " + Timestamp(eventInfo.ExecuteAt ?? throw new ValidationException("A one-time event needs a time to run at."));
        }

        var completion = DdlText.OneOf(eventInfo.OnCompletion, "On completion", "PRESERVE", "NOT PRESERVE");
        // Status names as the server reports them are mapped to the DDL keywords: ENABLED to
        // ENABLE, DISABLED to DISABLE, SLAVESIDE_DISABLED to DISABLE ON SLAVE.
        var status = DdlText.OneOf(eventInfo.Status, "Event status", "ENABLED", "DISABLED", "SLAVESIDE_DISABLED") switch
        {
            "ENABLED" => "ENABLE",
            "DISABLED" => "DISABLE",
            _ => "DISABLE ON SLAVE"
        };
        var body = Required(eventInfo.Statement, "Event statement");

        bool exists;
        await using (var db = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false))
        {
            // Whether the event exists decides between CREATE and ALTER. The lookup's session is
            // disposed before the statement runs.
            exists = (await db.ReadListAsync("SELECT EVENT_NAME FROM information_schema.EVENTS WHERE EVENT_SCHEMA = @schema AND EVENT_NAME = @name",
                r => r.Text("EVENT_NAME"), cancellationToken, ("@schema", schema), ("@name", eventInfo.Name)).ConfigureAwait(false)).Count > 0;
        }

        // ALTER EVENT with the full schedule and body changes the event in place, without a drop.
        await RunAsync(connectionId, schema, cancellationToken,
            $"{(exists ? "ALTER" : "CREATE")} EVENT {Name(schema, eventInfo.Name)} ON SCHEDULE {schedule} ON COMPLETION {completion} {status}\nDO {body}")
            .ConfigureAwait(false);
    }

    public Task DropEventAsync(Guid connectionId, string schema, string eventName, CancellationToken cancellationToken = default) =>
        RunAsync(connectionId, schema, cancellationToken, "DROP EVENT " + Name(schema, eventName));

    /// <summary>
    /// Qualifying with the schema keeps these statements independent of the session's current
    /// database.
    /// </summary>
    private static string Name(string schema, string name) => SqlIdentifierEscaper.EscapeQualifiedName(schema, name);

    private static string RoutineKeyword(ObjectType routineType) => routineType switch
    {
        ObjectType.Procedure => "PROCEDURE",
        ObjectType.Function => "FUNCTION",
        _ => throw new ValidationException($"{routineType} is not a routine type.")
    };

    /// <summary>
    /// Whitespace-only text counts as missing; other text is returned untrimmed.
    /// </summary>
    private static string Required(string? text, string what) =>
        string.IsNullOrWhiteSpace(text) ? throw new ValidationException($"{what} is required.") : text;

    /// <summary>DDL takes no parameters, so a time is written as an invariant literal.</summary>
    private static string Timestamp(DateTime value) => "'" + value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";

    private Task RunAsync(Guid connectionId, string schema, CancellationToken cancellationToken, params string[] statements) =>
        DdlText.RunAsync(_factory, _metadata, connectionId, schema, cancellationToken, statements);

    /// <summary>
    /// Drops an object and creates it anew. When the server rejects the new text, the object's
    /// definition read before the drop is run again, so the object that was there stays.
    /// </summary>
    private async Task ReplaceAsync(Guid connectionId, string schema, string name, ObjectType type, CancellationToken cancellationToken,
        string drop, string create)
    {
        // Stays null for a new object, which disables the restore step below.
        string? previous = null;
        try
        {
            // Only the two does-not-exist error codes are absorbed; any other failure of the read
            // ends the call before anything is dropped.
            previous = await _metadata.GetCreateStatementAsync(connectionId, schema, name, type, cancellationToken).ConfigureAwait(false);
        }
        catch (MySqlException ex) when (ex.ErrorCode is MySqlErrorCode.StoredProcedureDoesNotExist or MySqlErrorCode.TriggerDoesNotExist)
        {
            // A new object: nothing to put back.
        }

        try
        {
            // Drop and create are passed together in one runner call.
            await RunAsync(connectionId, schema, cancellationToken, drop, create).ConfigureAwait(false);
        }
        catch (MySqlException) when (previous is not null)
        {
            // The saved definition is run again, then the original server error is rethrown so the
            // caller sees why the new text was rejected.
            await RunAsync(connectionId, schema, cancellationToken, previous).ConfigureAwait(false);
            throw;
        }
    }
}
