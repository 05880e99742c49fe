/*
 * Classifies a server process's state; Unknown is the zero default value.
 */
namespace MelmeVel.Core.Enums;

public enum ProcessState
{
    Unknown,
    Sleeping,
    Querying,
    Locked,
    Killing
}
