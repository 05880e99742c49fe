/*
 * Groups SQL statements into broad categories; Unknown is the zero default value.
 */
namespace MelmeVel.Core.Enums;

public enum QueryStatementType
{
    Unknown,
    Select,
    Insert,
    Update,
    Delete,
    DataDefinition,
    TransactionControl,
    DataControl,
    Call
}
