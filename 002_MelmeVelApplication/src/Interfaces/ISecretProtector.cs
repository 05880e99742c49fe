namespace MelmeVel.Application.Interfaces;

/// <summary>
/// Turns a secret (a saved password or passphrase) into the opaque reference stored in a profile,
/// and back. No plain secret is written to disk.
/// </summary>
public interface ISecretProtector
{
    string Protect(string plainText);
    string Unprotect(string protectedText);
}
