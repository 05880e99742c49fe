namespace MelmeVel.Core.Models;

/// <summary>
/// One parameter of a stored procedure or function.
/// </summary>
public sealed class RoutineParameterInfo
{
    public string Name { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public int OrdinalPosition { get; set; }
}
