namespace MelmeVel.Core.Models;

/// <summary>
/// A table trigger: when it fires (Timing BEFORE/AFTER, Event INSERT/UPDATE/DELETE) and its body.
/// </summary>
public sealed class TriggerInfo
{
    public string Schema { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string Event { get; set; } = string.Empty;
    public string Timing { get; set; } = string.Empty;
    public string Statement { get; set; } = string.Empty;
}
