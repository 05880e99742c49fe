/*
 * Tests of the licence service, each on its own service provider from ServerFixture.BuildServices,
 * with a licence file at the path service's location. Without a confirmed licence the service
 * reports Free and invalid, activation and trial throw GalletiaDbException without writing a file,
 * a licence file written by hand enables no feature, and deactivation deletes the file.
 */
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Interfaces;
using MelmeVel.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVel.Tests.Infrastructure;

public class LicenseServiceTests
{
    [Fact]
    public async Task With_nothing_stored_the_licence_is_free_and_activation_and_trial_are_refused()
    {
        using var services = ServerFixture.BuildServices();
        var licence = services.GetRequiredService<ILicenseService>();
        var path = services.GetRequiredService<IPathService>().LicenseFilePath;
        // The test starts with no stored file, and File.Delete does nothing if the file is already
        // missing.
        File.Delete(path);

        var current = await licence.GetCurrentLicenseAsync();
        Assert.Equal((LicenseType.Free, false), (current.Type, current.IsValid));

        var refused = await Assert.ThrowsAsync<GalletiaDbException>(() => licence.ActivateLicenseAsync("ABCD-EFGH-IJKL-MNOP"));
        Assert.Contains("licence server", refused.Message);
        await Assert.ThrowsAsync<GalletiaDbException>(() => licence.StartTrialAsync());
        // Refused activation and trial calls must leave no file behind.
        Assert.False(File.Exists(path));
        Assert.Equal(LicenseType.Free, (await licence.GetCurrentLicenseAsync()).Type);
    }

    [Fact]
    public async Task A_stored_licence_the_server_does_not_confirm_enables_nothing_and_deactivation_removes_it()
    {
        using var services = ServerFixture.BuildServices();
        var licence = services.GetRequiredService<ILicenseService>();
        var path = services.GetRequiredService<IPathService>().LicenseFilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var written = new LicenseInfo
        {
            Type = LicenseType.Professional,
            LicenseKey = "ABCD-EFGH-IJKL-MNOP",
            IsValid = true,
            Entitlements = new() { ["SchemaCompare"] = true }
        };
        // The file is written directly, skipping activation, and claims a valid Professional
        // licence with one entitlement.
        await File.WriteAllTextAsync(path, System.Text.Json.JsonSerializer.Serialize(written));

        // Read back, it still reports Free and invalid, so a file on its own makes no licence
        // valid.
        Assert.Equal((LicenseType.Free, false), ((await licence.GetCurrentLicenseAsync()).Type, (await licence.GetCurrentLicenseAsync()).IsValid));
        Assert.False(await licence.IsFeatureEnabledAsync("SchemaCompare"));

        await licence.DeactivateLicenseAsync();
        Assert.False(File.Exists(path));
    }
}
