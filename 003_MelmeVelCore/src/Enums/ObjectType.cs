/*
 * Names kinds of server and tool items, from Connection to Grant; Unknown is zero, so an unset
 * value means Unknown.
 */
namespace MelmeVel.Core.Enums;

public enum ObjectType
{
    Unknown,
    Connection,
    Database,
    Table,
    View,
    Procedure,
    Function,
    Trigger,
    Event,
    User,
    Role,
    Index,
    Column,
    ForeignKey,
    CheckConstraint,
    Partition,
    Tablespace,
    Process,
    Sequence,
    Variable,
    Grant
}
