/*
 * Backs a connection-manager view by loading saved connection profiles from the connection service
 * into an observable, name-sorted list filtered by FilterText, then running commands against the
 * selected profile. Create and edit open a modal editor window, while duplicate, delete and import
 * write through the service. Every command that changes stored profiles ends by calling LoadAsync,
 * so the list is rebuilt from the service rather than patched in place. Export and import move
 * profiles as indented JSON files and clear stored secret references on the way.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;
using MelmeVel.App.Views.Dialogs;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels;

/// <summary>Manages the lifecycle of saved connection profiles: create, edit, delete, clone, filter, import/export.</summary>
public sealed partial class ConnectionManagerViewModel : ObservableObject
{
    private readonly IConnectionService _connectionService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Used only to resolve a ConnectionEditorViewModel each time an editor dialog is opened.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty]
    private ConnectionProfile? _selectedConnection;

    [ObservableProperty]
    private string? _filterText;

    [ObservableProperty]
    private string? _statusMessage;

    public ObservableCollection<ConnectionProfile> Connections { get; } = new();

    public ConnectionManagerViewModel(IConnectionService connectionService, IDialogService dialogService, IServiceProvider serviceProvider)
    {
        _connectionService = connectionService;
        _dialogService = dialogService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>Raised when the user requests connecting to the selected profile.</summary>
    public event Action<Guid>? ConnectRequested;

    [RelayCommand]
    public async Task LoadAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so Connections, which the view
        // binds to, is changed from that context; the other commands follow the same pattern.
        var all = await _connectionService.GetAllConnectionsAsync().ConfigureAwait(true);
        Connections.Clear();
        foreach (var c in all.OrderBy(c => c.Name))
        {
            // An empty or whitespace filter keeps every profile; otherwise it is a
            // case-insensitive substring match on Name or Host, so "prod" keeps both "Prod-DB" and
            // a host of "db.prod.local".
            if (string.IsNullOrWhiteSpace(FilterText) ||
                c.Name.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ||
                c.Host.Contains(FilterText, StringComparison.OrdinalIgnoreCase))
            {
                Connections.Add(c);
            }
        }
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        var editor = (ConnectionEditorViewModel)_serviceProvider.GetService(typeof(ConnectionEditorViewModel))!;
        // Passing null puts the editor into new-profile mode, where EditAsync passes the selected
        // profile.
        editor.Initialize(null);
        // The dialog is owned by the last window the application has open, taken before the
        // editor window joins that list; when Application.Current is null, the window has no owner.
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().LastOrDefault();
        var window = new ConnectionEditorWindow(editor) { Owner = owner };
        // ShowDialog returns true only when the editor closes with a positive result; cancelling
        // leaves the list untouched.
        if (window.ShowDialog() == true)
        {
            await LoadAsync().ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (SelectedConnection is null) return;
        var editor = (ConnectionEditorViewModel)_serviceProvider.GetService(typeof(ConnectionEditorViewModel))!;
        editor.Initialize(SelectedConnection);
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().LastOrDefault();
        var window = new ConnectionEditorWindow(editor) { Owner = owner };
        if (window.ShowDialog() == true)
        {
            await LoadAsync().ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task DuplicateAsync()
    {
        if (SelectedConnection is null) return;
        // Cloning keeps the source object unchanged; the copy keeps the source's password
        // reference, so it reuses the same stored secret.
        var copy = Clone(SelectedConnection);
        // A fresh Id makes the copy a separate profile, and a name such as "Local" becomes "Local
        // (Copy)".
        copy.Id = Guid.NewGuid();
        copy.Name += " (Copy)";
        await _connectionService.SaveConnectionAsync(copy, null).ConfigureAwait(true);
        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedConnection is null) return;
        // Nothing is deleted unless the user confirms.
        var confirmed = await _dialogService.ConfirmAsync(
            "Delete connection",
            $"Delete the saved connection '{SelectedConnection.Name}'? This cannot be undone.").ConfigureAwait(true);
        if (!confirmed) return;

        await _connectionService.DeleteConnectionAsync(SelectedConnection.Id).ConfigureAwait(true);
        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private void Connect()
    {
        if (SelectedConnection is not null)
        {
            ConnectRequested?.Invoke(SelectedConnection.Id);
        }
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        var path = await _dialogService.ShowSaveFileDialogAsync("Export connections", "JSON files (*.json)|*.json", "connections.json").ConfigureAwait(true);
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            // Exports the profiles currently in Connections, that is, only those that passed the
            // last filter, and not every stored profile.
            var exportable = Connections.Select(c =>
            {
                // Works on clones so that clearing the secret references never alters the profiles
                // shown in the list.
                var copy = Clone(c);
                copy.EncryptedPasswordRef = null; // never export secret references
                if (copy.SshTunnel is not null)
                {
                    copy.SshTunnel.EncryptedPasswordRef = null;
                    copy.SshTunnel.EncryptedPassphraseRef = null;
                }
                return copy;
            }).ToList();

            // Since JsonOptions skips null values, the cleared reference properties are left out
            // of the file entirely.
            var json = JsonSerializer.Serialize(exportable, JsonOptions);
            await File.WriteAllTextAsync(path, json).ConfigureAwait(true);
            StatusMessage = $"Exported {exportable.Count} connection(s) to {path}. Passwords were not included and must be re-entered after import.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        var path = await _dialogService.ShowOpenFileDialogAsync("Import connections", "JSON files (*.json)|*.json").ConfigureAwait(true);
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            var json = await File.ReadAllTextAsync(path).ConfigureAwait(true);
            // A file containing just the JSON literal null deserializes to null and becomes an
            // empty list, so it reports zero imports; malformed JSON throws and goes to the catch
            // below.
            var imported = JsonSerializer.Deserialize<List<ConnectionProfile>>(json, JsonOptions) ?? new List<ConnectionProfile>();
            var count = 0;
            // Each profile is saved as soon as it is read, so when a later save throws, the
            // earlier ones stay stored and the status shows only the error.
            foreach (var c in imported)
            {
                c.Id = Guid.NewGuid(); // avoid colliding with existing profiles
                c.EncryptedPasswordRef = null;
                await _connectionService.SaveConnectionAsync(c, null).ConfigureAwait(true);
                count++;
            }
            await LoadAsync().ConfigureAwait(true);
            StatusMessage = $"Imported {count} connection(s). Passwords were not included in the file and must be entered manually.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Import failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds the SshTunnel as a new object instead of sharing the source's instance, so clearing
    /// tunnel secrets on a copy does not change the original.
    /// </summary>
    private static ConnectionProfile Clone(ConnectionProfile source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Group = source.Group,
        Host = source.Host,
        Port = source.Port,
        UserName = source.UserName,
        EncryptedPasswordRef = source.EncryptedPasswordRef,
        SavePassword = source.SavePassword,
        DefaultDatabase = source.DefaultDatabase,
        ServerType = source.ServerType,
        Charset = source.Charset,
        Collation = source.Collation,
        ConnectTimeoutSeconds = source.ConnectTimeoutSeconds,
        CommandTimeoutSeconds = source.CommandTimeoutSeconds,
        SslMode = source.SslMode,
        SslCertificatePath = source.SslCertificatePath,
        SslKeyPath = source.SslKeyPath,
        SslCaCertificatePath = source.SslCaCertificatePath,
        UseConnectionPooling = source.UseConnectionPooling,
        MinPoolSize = source.MinPoolSize,
        MaxPoolSize = source.MaxPoolSize,
        UseCompression = source.UseCompression,
        AllowBatchedStatements = source.AllowBatchedStatements,
        IsReadOnly = source.IsReadOnly,
        IsFavorite = source.IsFavorite,
        Environment = source.Environment,
        Color = source.Color,
        Notes = source.Notes,
        SshTunnel = source.SshTunnel is null ? null : new SshTunnelSettings
        {
            IsEnabled = source.SshTunnel.IsEnabled,
            Host = source.SshTunnel.Host,
            Port = source.SshTunnel.Port,
            Username = source.SshTunnel.Username,
            AuthenticationMethod = source.SshTunnel.AuthenticationMethod,
            PrivateKeyPath = source.SshTunnel.PrivateKeyPath,
            EncryptedPasswordRef = source.SshTunnel.EncryptedPasswordRef,
            EncryptedPassphraseRef = source.SshTunnel.EncryptedPassphraseRef,
            RemoteHost = source.SshTunnel.RemoteHost,
            RemotePort = source.SshTunnel.RemotePort
        }
    };

    /// <summary>
    /// Used for both export and import so the two sides agree on the format.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
