/*
 * Chooses the colour theme; System is the zero default value.
 */
namespace MelmeVel.Core.Enums;

public enum ThemeMode
{
    System,
    Light,
    Dark
}
