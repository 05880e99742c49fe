/*
 * Resolves a saved connection id into an open MySQL connection and owns the SSH tunnels and
 * session-only passwords behind it. OpenAsync(Guid) loads the profile through the repository,
 * picks the password with GetPassword, and hands both to OpenAsync(profile, password), which
 * routes the connection through a local tunnel when the profile enables SSH. Each open records the
 * profile's connection string, so CloseAsync can later clear that connection pool and stop the
 * profile's tunnel. The three dictionaries are keyed by profile id and shared by all callers of
 * this one instance.
 */
using System.Collections.Concurrent;
using MelmeVel.Application.Interfaces;
using MelmeVel.Application.Services;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;
using MySqlConnector;
using Renci.SshNet;

namespace MelmeVel.Infrastructure.Connections;

/// <summary>
/// Turns a saved connection id into an open MySqlConnection: the profile from the repository, its
/// password decrypted, the string from ConnectionStringBuilderService and, for an enabled SSH
/// tunnel, a local port forward through SSH.NET. Every service gets its connections here.
/// </summary>
public sealed class MySqlConnectionFactory : IDisposable
{
    private readonly IConnectionRepository _repository;
    private readonly ISecretProtector _protector;
    private readonly ConnectionStringBuilderService _builder;
    /// <summary>
    /// One SSH client and its local forward per profile, reused while the client is connected and
    /// the forward is started.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (SshClient Client, ForwardedPortLocal Port)> _tunnels = new();
    /// <summary>
    /// Passwords given to RememberSessionPassword, held in memory only; GetPassword uses one only
    /// when the profile has no saved encrypted password.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _sessionPasswords = new();
    /// <summary>
    /// The last connection string built for each profile, kept so CloseAsync can clear the matching
    /// pool; a later open of the same profile overwrites it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _connectionStrings = new();

    public MySqlConnectionFactory(IConnectionRepository repository, ISecretProtector protector, ConnectionStringBuilderService builder)
    {
        _repository = repository;
        _protector = protector;
        _builder = builder;
    }

    /// <summary>Opens a connection for a saved profile, in its default database.</summary>
    public async Task<MySqlConnection> OpenAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        var profile = await GetProfileAsync(connectionId, cancellationToken).ConfigureAwait(false);
        return await OpenAsync(profile, GetPassword(profile), cancellationToken).ConfigureAwait(false);
    }

    public async Task<ConnectionProfile> GetProfileAsync(Guid connectionId, CancellationToken cancellationToken = default) =>
        await _repository.GetByIdAsync(connectionId, cancellationToken).ConfigureAwait(false)
        ?? throw new InvalidOperationException($"Connection {connectionId} is not saved.");

    /// <summary>The saved password of a profile, or one given for this session only.</summary>
    public string? GetPassword(ConnectionProfile profile) =>
        profile.EncryptedPasswordRef is { Length: > 0 } secret ? _protector.Unprotect(secret)
        : _sessionPasswords.GetValueOrDefault(profile.Id);

    /// <summary>Keeps a password that the user chose not to save, until the app ends.</summary>
    public void RememberSessionPassword(Guid connectionId, string password) => _sessionPasswords[connectionId] = password;

    public async Task<MySqlConnection> OpenAsync(ConnectionProfile profile, string? password, CancellationToken cancellationToken = default)
    {
        string? host = null;
        int? port = null;
        // With a tunnel, the server is reached at the loopback address on the forward's bound
        // port, and these two values are passed to the builder for the string; without a tunnel,
        // null is passed for both.
        if (profile.SshTunnel is { IsEnabled: true })
        {
            host = "127.0.0.1";
            port = (int)GetOrStartTunnel(profile).BoundPort;
        }

        var connectionString = _builder.Build(profile, password, host, port);
        _connectionStrings[profile.Id] = connectionString;
        var connection = new MySqlConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // A failed open disposes the connection before rethrowing, so the caller never
            // receives one that did not open.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Ends the pooled sessions and the SSH tunnel of a connection.</summary>
    public async Task CloseAsync(Guid connectionId)
    {
        if (_connectionStrings.TryRemove(connectionId, out var connectionString))
        {
            // Pools are found by connection string, so a new unopened connection with the same
            // string names the pool to empty.
            await using var connection = new MySqlConnection(connectionString);
            await MySqlConnection.ClearPoolAsync(connection).ConfigureAwait(false);
        }

        if (_tunnels.TryRemove(connectionId, out var tunnel))
        {
            tunnel.Port.Stop();
            tunnel.Client.Dispose();
        }
    }

    private ForwardedPortLocal GetOrStartTunnel(ConnectionProfile profile)
    {
        // Locking serializes tunnel creation, so two opens of the same profile at once do not each
        // start an SSH client.
        lock (_tunnels)
        {
            // A tunnel whose client has disconnected or whose forward has stopped is not reused; a
            // new one is built and replaces its entry.
            if (_tunnels.TryGetValue(profile.Id, out var existing) && existing.Client.IsConnected && existing.Port.IsStarted)
            {
                return existing.Port;
            }

            var ssh = profile.SshTunnel!;
            var client = new SshClient(new Renci.SshNet.ConnectionInfo(ssh.Host, ssh.Port, ssh.Username, CreateAuthentication(ssh)));
            try
            {
                client.Connect();
                // The forward's target falls back to the profile's own host and port: a blank
                // RemoteHost or a RemotePort that is null or not above 0 uses them.
                var remoteHost = string.IsNullOrWhiteSpace(ssh.RemoteHost) ? profile.Host : ssh.RemoteHost;
                var remotePort = ssh.RemotePort is > 0 ? ssh.RemotePort.Value : profile.Port;
                // Port 0 lets the operating system pick a free local port; OpenAsync reads the
                // chosen one back from BoundPort.
                var forward = new ForwardedPortLocal("127.0.0.1", 0, remoteHost, (uint)remotePort);
                client.AddForwardedPort(forward);
                forward.Start();
                _tunnels[profile.Id] = (client, forward);
                // Disposes the client of a replaced stale entry; when there was no entry, existing
                // is the default tuple and the null-conditional call skips its null Client.
                existing.Client?.Dispose();
                return forward;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Secrets are decrypted only when non-empty, so a missing SSH password becomes an empty string
    /// and a missing key passphrase stays null.
    /// </summary>
    private AuthenticationMethod CreateAuthentication(SshTunnelSettings ssh)
    {
        string? Reveal(string? secret) => string.IsNullOrEmpty(secret) ? null : _protector.Unprotect(secret);

        return ssh.AuthenticationMethod switch
        {
            SshAuthenticationMethod.Password => new PasswordAuthenticationMethod(ssh.Username, Reveal(ssh.EncryptedPasswordRef) ?? string.Empty),
            SshAuthenticationMethod.PrivateKey => new PrivateKeyAuthenticationMethod(ssh.Username,
                new PrivateKeyFile(ssh.PrivateKeyPath!, Reveal(ssh.EncryptedPassphraseRef))),
            _ => throw new NotSupportedException($"SSH authentication by {ssh.AuthenticationMethod} is not supported.")
        };
    }

    public void Dispose()
    {
        foreach (var tunnel in _tunnels.Values)
        {
            tunnel.Client.Dispose();
        }

        _tunnels.Clear();
    }
}
