/*
 * Creates, alters and drops views, routines, triggers and events in a schema; create-or-alter
 * takes the full model, while a drop takes only the name.
 */
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface IObjectManagementService
{
    /// <summary>
    /// Creating and altering share one method for each kind of object.
    /// </summary>
    Task CreateOrAlterViewAsync(Guid connectionId, string schema, ViewInfo view, CancellationToken cancellationToken = default);

    Task DropViewAsync(Guid connectionId, string schema, string viewName, CancellationToken cancellationToken = default);

    Task CreateOrAlterRoutineAsync(Guid connectionId, string schema, RoutineInfo routine, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other drops, this one also takes an ObjectType for the routine.
    /// </summary>
    Task DropRoutineAsync(Guid connectionId, string schema, string routineName, ObjectType routineType, CancellationToken cancellationToken = default);

    Task CreateOrAlterTriggerAsync(Guid connectionId, string schema, TriggerInfo trigger, CancellationToken cancellationToken = default);

    Task DropTriggerAsync(Guid connectionId, string schema, string triggerName, CancellationToken cancellationToken = default);

    /// <summary>
    /// The parameter is named eventInfo because event is a C# keyword.
    /// </summary>
    Task CreateOrAlterEventAsync(Guid connectionId, string schema, EventInfo eventInfo, CancellationToken cancellationToken = default);

    Task DropEventAsync(Guid connectionId, string schema, string eventName, CancellationToken cancellationToken = default);
}
