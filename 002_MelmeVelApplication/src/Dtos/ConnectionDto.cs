/*
 * Describes one connection as passed to IConnectionService.TestConnectionAsync, with server, TLS
 * and optional SSH tunnel settings; saving the password and SslMode.Required are the defaults.
 */
using MelmeVel.Core.Enums;

namespace MelmeVel.Application.Dtos;

public sealed class ConnectionDto
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Group { get; set; }

    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// No initializer, so Port starts at 0; ServerType, SshAuthenticationMethod and the other
    /// uninitialized value properties likewise start at their zero values.
    /// </summary>
    public int Port { get; set; }

    public string UserName { get; set; } = string.Empty;

    public string? Password { get; set; }

    public bool SavePassword { get; set; } = true;

    public string? DefaultDatabase { get; set; }

    public ServerType ServerType { get; set; }

    /// <summary>
    /// Defaults to SslMode.Required rather than the enum's zero value.
    /// </summary>
    public SslMode SslMode { get; set; } = SslMode.Required;

    public bool UseSshTunnel { get; set; }

    public string? SshHost { get; set; }

    /// <summary>
    /// Nullable, so an unset SSH port stays distinct from 0; SshRemotePort works the same way.
    /// </summary>
    public int? SshPort { get; set; }

    public string? SshUserName { get; set; }

    public SshAuthenticationMethod SshAuthenticationMethod { get; set; }

    /// <summary>
    /// The typed SSH password and key passphrase; null or empty uses the saved ones.
    /// </summary>
    public string? SshPassword { get; set; }

    public string? SshPrivateKeyPath { get; set; }

    public string? SshPassphrase { get; set; }

    public string? SshRemoteHost { get; set; }

    public int? SshRemotePort { get; set; }

    public bool IsFavorite { get; set; }

    public bool IsReadOnly { get; set; }

    public string? Color { get; set; }

    public string? Notes { get; set; }

    public DateTime? LastUsedAtUtc { get; set; }
}
