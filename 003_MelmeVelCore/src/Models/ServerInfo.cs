/*
 * Gathers identity, version and runtime details of one connected server, with a Capabilities
 * object created at construction so it starts non-null.
 */
using System;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// Snapshot of a live server: identity, version, and runtime context.
/// </summary>
public sealed class ServerInfo
{
    public string VersionString { get; set; } = string.Empty;
    public ServerType ServerType { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public long ConnectionId { get; set; }
    public string? CharacterSet { get; set; }
    public string? Collation { get; set; }
    public string? Platform { get; set; }
    public string? Architecture { get; set; }
    public long? UptimeSeconds { get; set; }
    public string? DataDirectory { get; set; }
    public string? DefaultStorageEngine { get; set; }
    /// <summary>
    /// Starts as a fresh ServerCapabilities with every flag false, version 0.0.0 and a 64-character
    /// identifier limit.
    /// </summary>
    public ServerCapabilities Capabilities { get; set; } = new();
    public DateTime ConnectedAtUtc { get; set; } = DateTime.UtcNow;
}
