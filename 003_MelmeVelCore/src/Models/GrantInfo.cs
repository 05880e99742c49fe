using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// One privilege held by an account, at a level (global, database, table...). Schema and Table
/// are null above their level.
/// </summary>
public sealed class GrantInfo
{
    public string? Privilege { get; set; }
    public PrivilegeLevel Level { get; set; }
    public string? Schema { get; set; }
    public string? Table { get; set; }
    public bool WithGrantOption { get; set; }
}
