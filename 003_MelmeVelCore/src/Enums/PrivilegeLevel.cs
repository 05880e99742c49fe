/*
 * Lists the scopes a privilege can apply to; Global is the zero default.
 */
namespace MelmeVel.Core.Enums;

public enum PrivilegeLevel
{
    Global,
    Database,
    Table,
    Column,
    Routine
}
