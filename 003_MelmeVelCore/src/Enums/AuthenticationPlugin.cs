/*
 * Names server login plugins; Unknown is zero and so the default value.
 */
namespace MelmeVel.Core.Enums;

public enum AuthenticationPlugin
{
    Unknown,
    MySqlNativePassword,
    Sha256Password,
    CachingSha2Password,
    Pam,
    UnixSocket,
    Ed25519,
    NoAuth
}
