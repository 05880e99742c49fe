/*
 * Selects the update release channel; Stable is the zero default value.
 */
namespace MelmeVel.Core.Enums;

public enum UpdateChannel
{
    Stable,
    Beta,
    Nightly
}
