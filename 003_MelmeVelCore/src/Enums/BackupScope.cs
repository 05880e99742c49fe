/*
 * Selects what a backup covers; AllDatabases is the zero default value.
 */
namespace MelmeVel.Core.Enums;

public enum BackupScope
{
    AllDatabases,
    SelectedDatabases,
    SelectedTables,
    StructureOnly,
    DataOnly
}
