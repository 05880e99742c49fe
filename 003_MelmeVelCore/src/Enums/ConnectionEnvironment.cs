/*
 * Tags a connection's environment; Unspecified is the zero default, Production last.
 */
namespace MelmeVel.Core.Enums;

public enum ConnectionEnvironment
{
    Unspecified,
    Development,
    Testing,
    Staging,
    Production
}
