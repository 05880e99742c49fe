/*
 * Manages saved MySQL or MariaDB connection profiles and live server sessions through a profile
 * repository, a secret protector, a profile validator and a connection factory. Saving validates
 * the profile, then encrypts or clears its password according to the profile's save flag, stamps
 * the change time and upserts it. Testing builds a throwaway profile from the typed fields and
 * borrows any secret not typed from the stored profile. It then opens that profile, reads the
 * server version and the session's SSL cipher, and closes the session whether the test passed or
 * failed. Opening a saved connection reads server details first and only then records usage, so a
 * failed open leaves the usage count unchanged.
 */
using System.Diagnostics;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Application.Validators;
using MelmeVel.Core.Capabilities;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Models;
using MelmeVel.Infrastructure.Connections;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Saved connection profiles, connection tests, and opening and closing server sessions.
/// </summary>
public sealed class ConnectionService : IConnectionService
{
    /// <summary>
    /// The repository stores profiles, while the factory opens and closes server sessions keyed by
    /// profile id and supplies their passwords; every method here uses one or both.
    /// </summary>
    private readonly IConnectionRepository _repository;
    private readonly ISecretProtector _protector;
    private readonly ConnectionProfileValidator _validator;
    private readonly MySqlConnectionFactory _factory;

    public ConnectionService(IConnectionRepository repository, ISecretProtector protector, ConnectionProfileValidator validator, MySqlConnectionFactory factory)
    {
        _repository = repository;
        _protector = protector;
        _validator = validator;
        _factory = factory;
    }

    public Task<IReadOnlyList<ConnectionProfile>> GetAllConnectionsAsync(CancellationToken cancellationToken = default) =>
        _repository.GetAllAsync(cancellationToken);

    public async Task<ConnectionProfile> SaveConnectionAsync(ConnectionProfile connection, string? plainTextPassword = null, CancellationToken cancellationToken = default)
    {
        // Validation runs before anything is touched, so a rejected profile gets neither a stored
        // password nor a remembered one.
        var errors = _validator.Validate(connection);
        if (errors.Count > 0)
        {
            throw new ValidationException(errors);
        }

        // A null password leaves EncryptedPasswordRef as it is, so editing other fields keeps the
        // stored secret.
        if (plainTextPassword is not null)
        {
            // Only a non-empty password with SavePassword set is encrypted; every other non-null
            // case clears the stored reference. For example, SavePassword false with "pw" stores
            // null here and hands "pw" to the factory below, and SavePassword true with "" also
            // stores null.
            connection.EncryptedPasswordRef = connection.SavePassword && plainTextPassword.Length > 0
                ? _protector.Protect(plainTextPassword)
                : null;
            if (!connection.SavePassword)
            {
                // An unsaved password goes to the factory under the profile id instead of into the
                // repository.
                _factory.RememberSessionPassword(connection.Id, plainTextPassword);
            }
        }

        connection.ModifiedAtUtc = DateTime.UtcNow;
        await _repository.UpsertAsync(connection, cancellationToken).ConfigureAwait(false);
        return connection;
    }

    public async Task DeleteConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        // The session is closed before the profile is deleted, so no open session is left keyed to
        // an id the repository no longer holds.
        await _factory.CloseAsync(connectionId).ConfigureAwait(false);
        await _repository.DeleteAsync(connectionId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ConnectionTestResultDto> TestConnectionAsync(ConnectionDto connection, CancellationToken cancellationToken = default)
    {
        // A saved profile lends the SSH secrets and the password that were not typed.
        var saved = await _repository.GetByIdAsync(connection.Id, cancellationToken).ConfigureAwait(false);
        // The test profile gets a fresh id and pooling off, so opening it and the close in finally
        // act only on the test's own session, not on one belonging to the saved profile. SSH
        // secrets typed now are encrypted, and empty ones fall back to the saved profile's
        // references.
        var profile = new ConnectionProfile
        {
            Id = Guid.NewGuid(),
            Name = connection.Name,
            Host = connection.Host,
            Port = connection.Port,
            UserName = connection.UserName,
            DefaultDatabase = connection.DefaultDatabase,
            SslMode = connection.SslMode,
            UseConnectionPooling = false,
            SshTunnel = connection.UseSshTunnel
                ? new SshTunnelSettings
                {
                    IsEnabled = true,
                    Host = connection.SshHost ?? string.Empty,
                    Port = connection.SshPort ?? Core.Constants.AppConstants.DefaultSshPort,
                    Username = connection.SshUserName ?? string.Empty,
                    AuthenticationMethod = connection.SshAuthenticationMethod,
                    PrivateKeyPath = connection.SshPrivateKeyPath,
                    EncryptedPasswordRef = string.IsNullOrEmpty(connection.SshPassword) ? saved?.SshTunnel?.EncryptedPasswordRef : _protector.Protect(connection.SshPassword),
                    EncryptedPassphraseRef = string.IsNullOrEmpty(connection.SshPassphrase) ? saved?.SshTunnel?.EncryptedPassphraseRef : _protector.Protect(connection.SshPassphrase),
                    RemoteHost = connection.SshRemoteHost,
                    RemotePort = connection.SshRemotePort
                }
                : null
        };
        // A typed password wins. With none typed, the factory supplies the saved profile's
        // password, and with no saved profile under this id the password stays null.
        var password = connection.Password ?? (saved is null ? null : _factory.GetPassword(saved));

        // Timing starts before the open, so ElapsedTime includes connecting and any SSH tunnel
        // setup, on success and failure alike.
        var watch = Stopwatch.StartNew();
        try
        {
            await using var db = await _factory.OpenAsync(profile, password, cancellationToken).ConfigureAwait(false);
            var version = await ScalarAsync(db, "SELECT VERSION()", cancellationToken).ConfigureAwait(false);
            // An unencrypted session reports an empty cipher, which makes IsEncrypted false.
            var cipher = await ReadSslCipherAsync(db, cancellationToken).ConfigureAwait(false);
            return new ConnectionTestResultDto
            {
                IsSuccess = true,
                ServerVersion = version,
                DetectedServerType = DetectServerType(version),
                ElapsedTime = watch.Elapsed,
                IsEncrypted = !string.IsNullOrEmpty(cipher),
                UsedSshTunnel = connection.UseSshTunnel
            };
        }
        catch (Exception ex) when (ex is MySqlException or Renci.SshNet.Common.SshException or System.Net.Sockets.SocketException or InvalidOperationException or NotSupportedException)
        {
            // Only driver, SSH, socket, InvalidOperation and NotSupported exceptions become a
            // failed result; any other exception, such as an OperationCanceledException, reaches
            // the caller.
            return new ConnectionTestResultDto
            {
                IsSuccess = false,
                ErrorMessage = ex.Message,
                ElapsedTime = watch.Elapsed,
                UsedSshTunnel = connection.UseSshTunnel
            };
        }
        finally
        {
            // Runs after success, after a caught failure and after an exception that propagates.
            await _factory.CloseAsync(profile.Id).ConfigureAwait(false);
        }
    }

    public async Task<ServerInfo> OpenConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        // Server details are read first; if the open throws, the usage update below never runs.
        var info = await GetServerInfoAsync(connectionId, cancellationToken).ConfigureAwait(false);
        // The profile is fetched again to record the use: a UsageCount of 4 becomes 5, together
        // with the current UTC time.
        var profile = await _factory.GetProfileAsync(connectionId, cancellationToken).ConfigureAwait(false);
        profile.LastUsedAtUtc = DateTime.UtcNow;
        profile.UsageCount++;
        await _repository.UpsertAsync(profile, cancellationToken).ConfigureAwait(false);
        return info;
    }

    public Task CloseConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default) =>
        _factory.CloseAsync(connectionId);

    public async Task<ServerInfo> GetServerInfoAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        var profile = await _factory.GetProfileAsync(connectionId, cancellationToken).ConfigureAwait(false);
        // The password comes from the factory, which covers both saved and session-only passwords.
        await using var db = await _factory.OpenAsync(profile, _factory.GetPassword(profile), cancellationToken).ConfigureAwait(false);
        await using var command = new MySqlCommand(
            "SELECT VERSION(), CONNECTION_ID(), @@character_set_connection, @@collation_connection, " +
            "@@version_compile_os, @@version_compile_machine, @@datadir, @@default_storage_engine", db);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        var version = reader.GetString(0);
        var type = DetectServerType(version);
        // An SQL NULL becomes null, and any other value becomes its ToString text, whatever type
        // the driver returned for that variable.
        string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetValue(i).ToString();
        // Capabilities are derived from the detected server type together with the full version
        // string.
        var info = new ServerInfo
        {
            VersionString = version,
            ServerType = type,
            Host = profile.Host,
            Port = profile.Port,
            ConnectionId = Convert.ToInt64(reader.GetValue(1)),
            CharacterSet = Text(2),
            Collation = Text(3),
            Platform = Text(4),
            Architecture = Text(5),
            DataDirectory = Text(6),
            DefaultStorageEngine = Text(7),
            Capabilities = ServerCapabilityDetector.Detect(type, version)
        };
        // The reader is closed before the uptime query, because a MySqlConnection cannot run
        // another command while a data reader is open on it.
        await reader.DisposeAsync().ConfigureAwait(false);
        var uptime = await ScalarAsync(db, "SELECT VARIABLE_VALUE FROM information_schema.GLOBAL_STATUS WHERE VARIABLE_NAME = 'UPTIME'", cancellationToken).ConfigureAwait(false);
        // A missing or non-numeric value gives null; "86400" gives 86400.
        info.UptimeSeconds = long.TryParse(uptime, out var seconds) ? seconds : null;
        return info;
    }

    /// <summary>MariaDB names itself in its version string; anything else is taken as MySQL.</summary>
    internal static ServerType DetectServerType(string? version) =>
        version?.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) == true ? ServerType.MariaDb : ServerType.MySql;

    /// <summary>
    /// Returns the first column of the first row as text. No row gives null, while an SQL NULL
    /// comes back as DBNull, whose text is empty.
    /// </summary>
    private static async Task<string?> ScalarAsync(MySqlConnection db, string sql, CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand(sql, db);
        return (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))?.ToString();
    }

    private static async Task<string?> ReadSslCipherAsync(MySqlConnection db, CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand("SHOW SESSION STATUS LIKE 'Ssl_cipher'", db);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // SHOW STATUS rows are (Variable_name, Value), so column 1 holds the cipher. A missing row
        // gives null.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? reader.GetString(1) : null;
    }
}
