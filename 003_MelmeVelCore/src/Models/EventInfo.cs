using System;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// Description of a MySQL/MariaDB scheduled event (CREATE EVENT payload).
/// </summary>
public sealed class EventInfo
{
    /// <summary>
    /// Schema and Name are empty until populated; an empty value is not a usable identifier for the
    /// CREATE EVENT payload.
    /// </summary>
    public string Schema { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// When true, IntervalValue and IntervalUnit describe the schedule; otherwise ExecuteAt gives
    /// the single run time.
    /// </summary>
    public bool IsRecurring { get; set; }
    public int? IntervalValue { get; set; }
    public string? IntervalUnit { get; set; }
    public DateTime? ExecuteAt { get; set; }
    public DateTime? StartsAt { get; set; }
    public DateTime? EndsAt { get; set; }

    /// <summary>ON COMPLETION PRESERVE / NOT PRESERVE.</summary>
    public string OnCompletion { get; set; } = "NOT PRESERVE";

    /// <summary>ENABLED / DISABLED / SLAVESIDE_DISABLED.</summary>
    public string Status { get; set; } = "ENABLED";
    /// <summary>
    /// Statement holds the event body SQL.
    /// </summary>
    public string Statement { get; set; } = string.Empty;
    public string? Definer { get; set; }
    public DateTime? LastExecutedAt { get; set; }
}
