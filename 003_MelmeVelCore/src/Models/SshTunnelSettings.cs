using MelmeVel.Core.Constants;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// SSH tunnel used to reach a server that is not directly reachable. Secrets are stored only as
/// encrypted references, never in plain text.
/// </summary>
public sealed class SshTunnelSettings
{
    public bool IsEnabled { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = AppConstants.DefaultSshPort;
    public string Username { get; set; } = string.Empty;
    public SshAuthenticationMethod AuthenticationMethod { get; set; }
    public string? PrivateKeyPath { get; set; }
    public string? EncryptedPasswordRef { get; set; }
    public string? EncryptedPassphraseRef { get; set; }
    /// <summary>
    /// Database host and port as seen from the SSH server; empty or zero means the profile's own.
    /// </summary>
    public string? RemoteHost { get; set; }
    public int? RemotePort { get; set; }
}
