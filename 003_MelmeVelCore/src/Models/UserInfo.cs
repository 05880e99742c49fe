/*
 * Describes one database account by name and host, with authentication plugin, lock and password
 * state, resource limits, roles and grants.
 */
using System;
using System.Collections.Generic;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// A database account with its role assignments and resource limits.
/// </summary>
public sealed class UserInfo
{
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// Host starts as the % wildcard and AuthPlugin as CachingSha2Password until assigned.
    /// </summary>
    public string Host { get; set; } = "%";
    public AuthenticationPlugin AuthPlugin { get; set; } = AuthenticationPlugin.CachingSha2Password;
    public bool IsLocked { get; set; }
    public bool PasswordExpired { get; set; }
    public DateTime? PasswordLastChangedAt { get; set; }
    /// <summary>
    /// The four resource limits are plain ints starting at zero.
    /// </summary>
    public int MaxConnections { get; set; }
    public int MaxQueriesPerHour { get; set; }
    public int MaxUpdatesPerHour { get; set; }
    public int MaxUserConnections { get; set; }
    public bool RequiresSsl { get; set; }
    public bool IsSuperUser { get; set; }
    public IReadOnlyList<string> Roles { get; set; } = Array.Empty<string>();
    public IReadOnlyList<GrantInfo> Grants { get; set; } = Array.Empty<GrantInfo>();
}
