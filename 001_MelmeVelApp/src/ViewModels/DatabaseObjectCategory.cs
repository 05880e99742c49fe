namespace MelmeVel.App.ViewModels;

/// <summary>The kind of object a database browser tab lists.</summary>
public enum DatabaseObjectCategory
{
    Tables,
    Views,
    Procedures,
    Functions,
    Triggers,
    Events
}
