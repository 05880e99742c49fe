/*
 * License handling: read the current license, activate one with a key, deactivate it, start a
 * trial, and ask whether a named feature is enabled.
 */
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface ILicenseService
{
    Task<LicenseInfo> GetCurrentLicenseAsync(CancellationToken cancellationToken = default);

    Task<LicenseInfo> ActivateLicenseAsync(string licenseKey, CancellationToken cancellationToken = default);

    Task DeactivateLicenseAsync(CancellationToken cancellationToken = default);

    Task<bool> IsFeatureEnabledAsync(string featureName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a LicenseInfo, as activation does.
    /// </summary>
    Task<LicenseInfo> StartTrialAsync(CancellationToken cancellationToken = default);
}
