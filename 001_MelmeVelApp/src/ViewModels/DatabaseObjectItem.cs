/*
 * Carries one database object's listing data; only Name must be set at initialization.
 */
using MelmeVel.Core.Enums;

namespace MelmeVel.App.ViewModels;

public sealed class DatabaseObjectItem
{
    public required string Name { get; init; }
    public string? Rows { get; init; }
    public string? Engine { get; init; }
    public string? Comment { get; init; }
    /// <summary>
    /// Defaults to the enum's zero value when left unset.
    /// </summary>
    public ObjectType ObjectType { get; init; } 
}
