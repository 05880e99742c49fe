using System.Text.Json;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Interfaces;
using MelmeVel.Core.Models;
using MelmeVel.Infrastructure.Persistence;
using MelmeVel.Stubs.LicenseServer;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// The licence kept at IPathService.LicenseFilePath. Only the licence server issues licences and
/// trials; what it returns is stored, and a refusal is passed on with nothing stored.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly IPathService _paths;
    private readonly LicenseServerStandIn _server;

    public LicenseService(IPathService paths, LicenseServerStandIn server)
    {
        _paths = paths;
        _server = server;
    }

    /// <summary>
    /// A stored licence counts only while the licence server confirms its key; with none stored,
    /// an unreadable one or a refusal, the licence is Free and not valid.
    /// </summary>
    public async Task<LicenseInfo> GetCurrentLicenseAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var stored = await JsonFileStore.ReadAsync<LicenseInfo>(_paths.LicenseFilePath, cancellationToken).ConfigureAwait(false);
            if (stored?.LicenseKey is { Length: > 0 } key)
            {
                return await _server.ActivateAsync(key, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is JsonException or GalletiaDbException)
        {
        }

        return new LicenseInfo { Type = LicenseType.Free, IsValid = false };
    }

    public async Task<LicenseInfo> ActivateLicenseAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var licence = await _server.ActivateAsync(licenseKey, cancellationToken).ConfigureAwait(false);
        await JsonFileStore.WriteAsync(_paths.LicenseFilePath, licence, cancellationToken).ConfigureAwait(false);
        return licence;
    }

    public Task DeactivateLicenseAsync(CancellationToken cancellationToken = default)
    {
        File.Delete(_paths.LicenseFilePath);
        return Task.CompletedTask;
    }

    /// <summary>A feature is on only when a valid, unexpired licence lists it as entitled.</summary>
    public async Task<bool> IsFeatureEnabledAsync(string featureName, CancellationToken cancellationToken = default)
    {
        var licence = await GetCurrentLicenseAsync(cancellationToken).ConfigureAwait(false);
        return licence.IsValid
            && (licence.ExpiresAtUtc is null || licence.ExpiresAtUtc > DateTime.UtcNow)
            && licence.Entitlements.TryGetValue(featureName, out var enabled) && enabled;
    }

    public async Task<LicenseInfo> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        var licence = await _server.StartTrialAsync(cancellationToken).ConfigureAwait(false);
        await JsonFileStore.WriteAsync(_paths.LicenseFilePath, licence, cancellationToken).ConfigureAwait(false);
        return licence;
    }
}
