/*
 * Identifies the server product; ServerCapabilityDetector enables no features for Unknown.
 */
namespace MelmeVel.Core.Enums;

public enum ServerType
{
    Unknown,
    MySql,
    MariaDb
}
