/*
 * Lists SSL modes from Disabled to VerifyIdentity; Disabled is zero, so the default.
 */
namespace MelmeVel.Core.Enums;

public enum SslMode
{
    Disabled,
    Preferred,
    Required,
    VerifyCA,
    VerifyIdentity
}
