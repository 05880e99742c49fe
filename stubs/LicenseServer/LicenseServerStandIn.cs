// STAND-IN: this file stands in for the vendor's licence activation server, which cannot be
// reached from this build. It issues nothing: every activation, every trial request and every
// check of a stored licence is refused with the message below. It is compiled into
// MelmeVel.Infrastructure through a <Compile Include> item in MelmeVel.Infrastructure.csproj.
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Models;

namespace MelmeVel.Stubs.LicenseServer;

/// <summary>
/// Stand-in for the licence activation server: refuses every request, so no licence is ever issued.
/// </summary>
public sealed class LicenseServerStandIn
{
    public const string RefusalMessage =
        "The licence server cannot be reached from this build, so licences cannot be activated and trials cannot be started.";

    public Task<LicenseInfo> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default) =>
        Task.FromException<LicenseInfo>(new GalletiaDbException(RefusalMessage));

    public Task<LicenseInfo> StartTrialAsync(CancellationToken cancellationToken = default) =>
        Task.FromException<LicenseInfo>(new GalletiaDbException(RefusalMessage));
}
