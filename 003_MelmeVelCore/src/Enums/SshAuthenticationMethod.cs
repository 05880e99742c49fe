/*
 * Chooses how an SSH login authenticates; Password is the zero default value.
 */
namespace MelmeVel.Core.Enums;

public enum SshAuthenticationMethod
{
    Password,
    PrivateKey,
    Agent
}
