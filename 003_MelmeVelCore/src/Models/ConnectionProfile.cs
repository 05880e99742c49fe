using System;
using System.Collections.Generic;
using MelmeVel.Core.Constants;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models
{
    /// <summary>
    /// Defines a MySQL server connection profile model containing target endpoint coordinates, 
    /// network, charset, and security parameters.
    /// </summary>
    public sealed class ConnectionProfile
    {
        /// <summary>
        /// Gets or sets the unique identifier of the profile.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Gets or sets the human-readable profile name.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the optional group name for grouping profiles in the UI tree.
        /// </summary>
        public string? Group { get; set; }

        /// <summary>
        /// Gets or sets the target server host address.
        /// </summary>
        public string Host { get; set; } = "127.0.0.1";

        /// <summary>
        /// Gets or sets the target server port.
        /// </summary>
        public int Port { get; set; } = AppConstants.DefaultPort;

        /// <summary>
        /// Gets or sets the database user name.
        /// </summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a reference key pointing to the encrypted password in the local secret vault.
        /// </summary>
        public string? EncryptedPasswordRef { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the password should be remembered and persisted.
        /// </summary>
        public bool SavePassword { get; set; } = true;

        /// <summary>
        /// Gets or sets the default database schema to select upon connection.
        /// </summary>
        public string? DefaultDatabase { get; set; }

        /// <summary>
        /// Gets or sets the database server type (MySQL or MariaDB).
        /// </summary>
        public ServerType ServerType { get; set; } = ServerType.MySql;

        /// <summary>
        /// Gets or sets the character encoding set (e.g. utf8mb4).
        /// </summary>
        public string Charset { get; set; } = AppConstants.DefaultCharset;

        /// <summary>
        /// Gets or sets the connection collation.
        /// </summary>
        public string? Collation { get; set; }

        /// <summary>
        /// Gets or sets the connection establish timeout in seconds.
        /// </summary>
        public int ConnectTimeoutSeconds { get; set; } = AppConstants.DefaultConnectTimeoutSeconds;

        /// <summary>
        /// Gets or sets the query command execution timeout in seconds.
        /// </summary>
        public int CommandTimeoutSeconds { get; set; } = AppConstants.DefaultCommandTimeoutSeconds;

        /// <summary>
        /// Gets or sets a value indicating whether keep-alive pings are enabled.
        /// </summary>
        public bool UseKeepAlive { get; set; } = true;

        /// <summary>
        /// Gets or sets the keep-alive ping interval in seconds.
        /// </summary>
        public int KeepAliveIntervalSeconds { get; set; } = 30;

        /// <summary>
        /// Gets or sets the SSL encryption mode.
        /// </summary>
        public SslMode SslMode { get; set; } = SslMode.Preferred;

        /// <summary>
        /// Gets or sets the client certificate (.pem / .crt) file path.
        /// </summary>
        public string? SslCertificatePath { get; set; }

        /// <summary>
        /// Gets or sets the client private key (.pem / .key) file path.
        /// </summary>
        public string? SslKeyPath { get; set; }

        /// <summary>
        /// Gets or sets the CA certificate file path.
        /// </summary>
        public string? SslCaCertificatePath { get; set; }

        /// <summary>
        /// Gets or sets an encrypted reference to the SSL private key passphrase.
        /// </summary>
        public string? EncryptedSslPassphraseRef { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether connection pooling is enabled.
        /// </summary>
        public bool UseConnectionPooling { get; set; } = true;

        /// <summary>
        /// Gets or sets the minimum allowed reserved connection pool size.
        /// </summary>
        public int MinPoolSize { get; set; } = AppConstants.DefaultMinPoolSize;

        /// <summary>
        /// Gets or sets the maximum allowed active connection pool size.
        /// </summary>
        public int MaxPoolSize { get; set; } = AppConstants.DefaultMaxPoolSize;

        /// <summary>
        /// Gets or sets optional SSH tunneling parameters.
        /// </summary>
        public SshTunnelSettings? SshTunnel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether network packet compression is utilized.
        /// </summary>
        public bool UseCompression { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether batched statement executions are permitted.
        /// </summary>
        public bool AllowBatchedStatements { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the connection operates in restricted read-only mode.
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the profile is marked as Favorite.
        /// </summary>
        public bool IsFavorite { get; set; }

        /// <summary>
        /// Gets or sets the server environment classification (Production, Test, etc.).
        /// </summary>
        public ConnectionEnvironment Environment { get; set; } = ConnectionEnvironment.Development;

        /// <summary>
        /// Gets or sets the hex color code assigned to the profile (e.g. #3b82f6).
        /// </summary>
        public string? Color { get; set; }

        /// <summary>
        /// Gets or sets optional memo descriptions.
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// Gets or sets the UTC timestamp of creation.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets or sets the UTC timestamp of the most recent modification.
        /// </summary>
        public DateTime? ModifiedAtUtc { get; set; }

        /// <summary>
        /// Gets or sets the UTC timestamp of the most recent successful connection.
        /// </summary>
        public DateTime? LastUsedAtUtc { get; set; }

        /// <summary>
        /// Gets or sets the cumulative session usage counter.
        /// </summary>
        public int UsageCount { get; set; }

        /// <summary>
        /// Gets or sets the user-defined sorting priority order.
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// Gets or sets advanced driver-level connection string options.
        /// </summary>
        public Dictionary<string, string> AdvancedOptions { get; set; } = new Dictionary<string, string>();
    }
}
