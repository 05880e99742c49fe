/*
 * Lists five join kinds; Inner is the zero default value.
 */
namespace MelmeVel.Core.Enums;

public enum JoinType
{
    Inner,
    Left,
    Right,
    Full,
    Cross
}
