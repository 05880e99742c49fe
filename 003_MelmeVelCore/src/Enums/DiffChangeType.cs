/*
 * Classifies a compared item's change; Unchanged is the zero default value.
 */
namespace MelmeVel.Core.Enums;

public enum DiffChangeType
{
    Unchanged,
    Added,
    Removed,
    Modified,
    Renamed
}
