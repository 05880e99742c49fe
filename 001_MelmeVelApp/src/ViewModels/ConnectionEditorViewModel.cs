using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels;

/// <summary>
/// Edits one connection profile in the connection dialog. The dialog binds to a working copy,
/// <see cref="Profile"/> (its SSH tunnel always present), so cancelling leaves the saved profile as
/// it was. Typed secrets never enter the profile in plain text: the server password goes to the
/// connection service, the SSH password and passphrase through the secret protector.
/// </summary>
public sealed partial class ConnectionEditorViewModel : ObservableObject
{
    private readonly IConnectionService _connectionService;
    private readonly ISecretProtector _secretProtector;

    [ObservableProperty] private ConnectionProfile _profile = new() { SshTunnel = new SshTunnelSettings() };
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;

    public ConnectionEditorViewModel(IConnectionService connectionService, ISecretProtector secretProtector)
    {
        _connectionService = connectionService;
        _secretProtector = secretProtector;
    }

    /// <summary>Raised after a successful save; the dialog then closes as accepted.</summary>
    public event EventHandler? RequestClose;

    /// <summary>The dialog's sections, titled from the ConnDlg_* strings of the current language.</summary>
    public IReadOnlyList<ConnectionEditorSectionItem> Sections { get; } =
    [
        new("General", "General", "\uE713"),
        new("Ssl", "SSL", "\uE72E"),
        new("SshTunnel", "SSH Tunnel", "\uE968"),
        new("Advanced", "Advanced", "\uE90F"),
    ];

    /// <summary>The typed server password; null while untouched, which keeps the saved one.</summary>
    public string? Password { get; set; }

    /// <summary>A typed SSH password; null or empty keeps the saved one.</summary>
    public string? SshPassword { get; set; }

    /// <summary>A typed passphrase of the SSH private key; null or empty keeps the saved one.</summary>
    public string? SshPassphrase { get; set; }

    /// <summary>Starts editing a copy of <paramref name="profile"/>, or a new profile when null.</summary>
    public void Initialize(ConnectionProfile? profile)
    {
        // A JSON round trip copies every field, the tunnel included, and keeps the Id.
        var copy = profile is null
            ? new ConnectionProfile()
            : JsonSerializer.Deserialize<ConnectionProfile>(JsonSerializer.Serialize(profile))!;
        copy.SshTunnel ??= new SshTunnelSettings();
        Profile = copy;
        Password = SshPassword = SshPassphrase = null;
        StatusMessage = null;
    }

    /// <summary>
    /// Tries the connection as edited. The Id is the profile's, so the service can use the saved
    /// password and SSH secrets where none is typed.
    /// </summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        var p = Profile;
        var ssh = p.SshTunnel!;
        var dto = new ConnectionDto
        {
            Id = p.Id,
            Name = p.Name,
            Group = p.Group,
            Host = p.Host,
            Port = p.Port,
            UserName = p.UserName,
            Password = string.IsNullOrEmpty(Password) ? null : Password,
            SavePassword = p.SavePassword,
            DefaultDatabase = p.DefaultDatabase,
            ServerType = p.ServerType,
            SslMode = p.SslMode,
            UseSshTunnel = ssh.IsEnabled,
            SshHost = ssh.Host,
            SshPort = ssh.Port,
            SshUserName = ssh.Username,
            SshAuthenticationMethod = ssh.AuthenticationMethod,
            SshPassword = SshPassword,
            SshPrivateKeyPath = ssh.PrivateKeyPath,
            SshPassphrase = SshPassphrase,
            SshRemoteHost = ssh.RemoteHost,
            SshRemotePort = ssh.RemotePort,
            IsFavorite = p.IsFavorite,
            IsReadOnly = p.IsReadOnly,
            Color = p.Color,
            Notes = p.Notes,
        };

        IsBusy = true;
        StatusMessage = "Testing…";
        try
        {
            var result = await _connectionService.TestConnectionAsync(dto).ConfigureAwait(true);
            StatusMessage = result.IsSuccess
                ? $"Connected to {result.DetectedServerType} {result.ServerVersion} in {result.ElapsedTime.TotalMilliseconds:N0} ms{(result.IsEncrypted ? ", encrypted" : string.Empty)}."
                : "Connection failed: " + result.ErrorMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = "Connection failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Saves the profile with the typed password, then asks the dialog to close.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        var ssh = Profile.SshTunnel!;
        if (!string.IsNullOrEmpty(SshPassword))
        {
            ssh.EncryptedPasswordRef = _secretProtector.Protect(SshPassword);
        }

        if (!string.IsNullOrEmpty(SshPassphrase))
        {
            ssh.EncryptedPassphraseRef = _secretProtector.Protect(SshPassphrase);
        }

        IsBusy = true;
        try
        {
            await _connectionService.SaveConnectionAsync(Profile, Password).ConfigureAwait(true);
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
