using System;
using System.Collections.Generic;
using System.Linq;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// Runtime projection of an activated license, exposing entitlements
/// to the UI and service layers.
/// </summary>
public sealed class LicenseInfo
{
    public LicenseType Type { get; set; }
    public string? LicenseKey { get; set; }
    public string? LicenseeName { get; set; }
    public string? LicenseeEmail { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }

    /// <summary>Hardware fingerprint the license is bound to.</summary>
    public string? MachineId { get; set; }

    /// <summary>
    /// MaxActivations defaults to a single activation.
    /// </summary>
    public int MaxActivations { get; set; } = 1;
    /// <summary>
    /// IsValid is a stored flag and is not recomputed from ExpiresAtUtc.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>Feature flags keyed by capability name.</summary>
    public Dictionary<string, bool> Entitlements { get; set; } = new();

    /// <summary>
    /// Null means no expiry. The value is rounded up and floored at zero, so 1.2 days left gives 2
    /// and an expired licence gives 0, never a negative number.
    /// </summary>
    public int? DaysRemaining =>
        ExpiresAtUtc is null
            ? null
            : Math.Max(0, (int)Math.Ceiling((ExpiresAtUtc.Value - DateTime.UtcNow).TotalDays));
}
