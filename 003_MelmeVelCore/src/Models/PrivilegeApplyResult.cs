using System;
using System.Collections.Generic;

namespace MelmeVel.Core.Models;

/// <summary>Outcome of applying a GrantPlan, noting whether a database-level fallback was used.</summary>
public sealed class PrivilegeApplyResult
{
    /// <summary>
    /// GrantedDatabases defaults to empty, so callers can enumerate it without a null check.
    /// </summary>
    public bool Succeeded { get; init; }
    /// <summary>
    /// Set when grants were applied per database rather than in the planned form.
    /// </summary>
    public bool UsedDatabaseFallback { get; init; }
    public IReadOnlyList<string> GrantedDatabases { get; init; } = Array.Empty<string>();
    public string? Message { get; init; }
}
