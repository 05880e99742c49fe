using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels;

/// <summary>Behind the licence window: the current licence and activating a typed key.</summary>
public sealed partial class LicenseViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;

    [ObservableProperty] private LicenseInfo? _license;
    [ObservableProperty] private string _licenseKey = string.Empty;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;

    public LicenseViewModel(ILicenseService licenseService)
    {
        _licenseService = licenseService;
        // Not awaited, as the window is shown right after construction; the licence fills in.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            License = await _licenseService.GetCurrentLicenseAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not read the licence: " + ex.Message;
        }
    }

    /// <summary>Sends the key to the licence service; a refusal is shown as its message.</summary>
    [RelayCommand]
    private async Task ActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            StatusMessage = "Enter a licence key.";
            return;
        }

        IsBusy = true;
        try
        {
            var license = await _licenseService.ActivateLicenseAsync(LicenseKey.Trim()).ConfigureAwait(true);
            StatusMessage = license.IsValid ? "Licence activated." : "The licence key was not accepted.";
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Activation failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
