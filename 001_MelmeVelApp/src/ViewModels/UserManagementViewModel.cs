/*
 * Loads one connection's database user accounts into a list sorted by user name and then host, and
 * offers commands to create, edit, drop and lock or unlock the selected account. Each command that
 * changes an account calls the service or opens an editor dialog, then reloads through LoadAsync
 * and reselects the account by its "name@host" key. Changing SelectedUser re-evaluates the edit,
 * drop and lock commands and rebuilds SelectedUserGrants, the one-line-per-grant text for that
 * account. InitializeAsync sets ConnectionId and Title before the first load, and every command
 * then works against whatever ConnectionId holds.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.App.Views.Dialogs;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVel.App.ViewModels;

/// <summary>
/// Kullanıcı yönetimi sekmesi.
/// </summary>
public sealed partial class UserManagementViewModel : DocumentViewModelBase
{
    private readonly IUserManagementService _userManagementService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Used to resolve a UserEditorViewModel each time the create or edit dialog opens.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public UserManagementViewModel(
        IUserManagementService userManagementService,
        IDialogService dialogService,
        IServiceProvider serviceProvider)
    {
        _userManagementService = userManagementService;
        _dialogService = dialogService;
        _serviceProvider = serviceProvider;
    }

    [ObservableProperty]
    private Guid _connectionId;

    [ObservableProperty]
    private UserInfo? _selectedUser;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    public ObservableCollection<UserInfo> Users { get; } = new();

    /// <summary>
    /// SelectedUser.Grants'i liste halinde gösteren koleksiyon.
    /// </summary>
    public ObservableCollection<GrantDisplayItem> SelectedUserGrants { get; } = new();

    public async Task InitializeAsync(Guid connectionId, string? connectionName = null)
    {
        ConnectionId = connectionId;
        // With no name the title is "Kullanıcılar"; with connectionName "prod" it becomes
        // "Kullanıcılar — prod".
        Title = connectionName is null ? "Kullanıcılar" : $"Kullanıcılar — {connectionName}";
        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        // The selection is remembered as a key, for example "root@localhost", because the reload
        // fills Users with the objects the service returns and the selection is matched against
        // those by key.
        var previousKey = SelectedUser is null ? null : $"{SelectedUser.UserName}@{SelectedUser.Host}";
        try
        {
            var users = await _userManagementService.GetUsersAsync(ConnectionId).ConfigureAwait(true);
            // Clearing happens only after the fetch succeeds, so a failing GetUsersAsync leaves
            // the previous list on screen.
            Users.Clear();
            foreach (var user in users.OrderBy(u => u.UserName).ThenBy(u => u.Host))
            {
                // A null Grants is replaced with an empty array, so grant handling sees an empty
                // list instead of null.
                user.Grants ??= Array.Empty<GrantInfo>();
                Users.Add(user);
            }
            if (previousKey is not null)
            {
                // If the remembered account no longer exists, SelectedUser becomes null, which
                // disables the selection-bound commands through OnSelectedUserChanged.
                SelectedUser = Users.FirstOrDefault(u => $"{u.UserName}@{u.Host}" == previousKey);
            }
            StatusMessage = $"{Users.Count} kullanıcı yüklendi.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Kullanıcılar yüklenemedi: {ex.Message}";
            // The error goes both to the status line and to a dialog, and the finally block clears
            // IsBusy in either case.
            await _dialogService.ShowErrorAsync("Yükleme hatası", ex.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task NewUserAsync()
    {
        var editor = _serviceProvider.GetRequiredService<UserEditorViewModel>();
        await editor.InitializeForCreateAsync(ConnectionId).ConfigureAwait(true);

        var window = new UserEditorWindow(editor) { Owner = System.Windows.Application.Current?.MainWindow };
        // ShowDialog returns a nullable bool, so only an explicit true counts as saved; closing
        // the window any other way skips the reload.
        var saved = window.ShowDialog() == true;
        if (saved)
        {
            await LoadAsync().ConfigureAwait(true);
            // This is set after LoadAsync because LoadAsync overwrites StatusMessage with the user
            // count.
            StatusMessage = "Kullanıcı oluşturuldu.";
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedUser))]
    private async Task EditUserAsync()
    {
        if (SelectedUser is null)
        {
            return;
        }

        var editor = _serviceProvider.GetRequiredService<UserEditorViewModel>();
        await editor.InitializeForEditAsync(ConnectionId, SelectedUser).ConfigureAwait(true);

        var window = new UserEditorWindow(editor) { Owner = System.Windows.Application.Current?.MainWindow };
        var saved = window.ShowDialog() == true;
        if (saved)
        {
            // The key comes from the selection made before the edit, so if the dialog changed the
            // name or host, the lookup below matches nothing and the selection is cleared.
            var editedKey = $"{SelectedUser.UserName}@{SelectedUser.Host}";
            await LoadAsync().ConfigureAwait(true);
            SelectedUser = Users.FirstOrDefault(u => $"{u.UserName}@{u.Host}" == editedKey);
            StatusMessage = $"{editedKey} güncellendi.";
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedUser))]
    private async Task DropUserAsync()
    {
        if (SelectedUser is null)
        {
            return;
        }

        // The target text is captured here because SelectedUser is set to null before the final
        // status message is written.
        var dropTarget = $"{SelectedUser.UserName}@{SelectedUser.Host}";
        var confirmed = await _dialogService.ConfirmAsync(
            "Kullanıcı sil",
            $"'{SelectedUser.UserName}'@'{SelectedUser.Host}' kalıcı olarak silinsin mi?").ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        try
        {
            await _userManagementService.DropUserAsync(ConnectionId, SelectedUser.UserName, SelectedUser.Host).ConfigureAwait(true);
            // Clearing the selection first makes LoadAsync skip reselection, so it does not look
            // for the dropped account.
            SelectedUser = null;
            await LoadAsync().ConfigureAwait(true);
            StatusMessage = $"{dropTarget} silindi.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Silme hatası: {ex.Message}";
            await _dialogService.ShowErrorAsync("Silme hatası", ex.Message).ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedUser))]
    private async Task ToggleLockAsync()
    {
        if (SelectedUser is null)
        {
            return;
        }

        // The request is the opposite of the current state: a locked account (IsLocked true) is
        // sent false and is unlocked.
        var lockTarget = !SelectedUser.IsLocked;
        var userKey = $"{SelectedUser.UserName}@{SelectedUser.Host}";
        try
        {
            await _userManagementService.SetAccountLockedAsync(ConnectionId, SelectedUser.UserName, SelectedUser.Host, lockTarget).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
            SelectedUser = Users.FirstOrDefault(u => $"{u.UserName}@{u.Host}" == userKey);
            StatusMessage = lockTarget ? "Hesap kilitlendi." : "Hesap açıldı.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Kilitleme hatası: {ex.Message}";
            await _dialogService.ShowErrorAsync("Kilitleme hatası", ex.Message).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// CanExecute predicate for the edit, drop and lock commands; OnSelectedUserChanged makes the
    /// commands re-query it.
    /// </summary>
    private bool HasSelectedUser => SelectedUser is not null;

    /// <summary>
    /// CommunityToolkit calls this after SelectedUser takes a new value, including null.
    /// </summary>
    partial void OnSelectedUserChanged(UserInfo? value)
    {
        EditUserCommand.NotifyCanExecuteChanged();
        DropUserCommand.NotifyCanExecuteChanged();
        ToggleLockCommand.NotifyCanExecuteChanged();
        RefreshSelectedUserGrants();
    }

    /// <summary>
    /// Seçili kullanıcının yetkilerini her biri bir satır olacak şekilde SelectedUserGrants'e doldurur.
    /// </summary>
    private void RefreshSelectedUserGrants()
    {
        // The list is emptied first, so a null selection leaves it with no rows.
        SelectedUserGrants.Clear();
        if (SelectedUser is null)
        {
            return;
        }

        var grants = SelectedUser.Grants ?? Array.Empty<GrantInfo>();
        if (grants.Count == 0)
        {
            // An account with no grant entries gets one placeholder row instead of an empty list.
            SelectedUserGrants.Add(new GrantDisplayItem { DisplayText = "Yetki bilgisi yok." });
            return;
        }

        // "USAGE" hiç yetki yok demek; sadece gerçek ek izinleri listele.
        var filteredGrants = grants
            .Where(g => g is not null && !string.IsNullOrWhiteSpace(g.Privilege))
            .Where(g => !string.Equals(g.Privilege, "USAGE", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (filteredGrants.Count == 0)
        {
            // Reached when every entry was null, had a blank privilege or was USAGE.
            SelectedUserGrants.Add(new GrantDisplayItem { DisplayText = "Yetkisiz (sadece USAGE ON *.*)" });
            return;
        }

        foreach (var g in filteredGrants)
        {
            // For example, a Database-level "SELECT" on Schema "shop" with WithGrantOption set
            // becomes "SELECT ON shop.* (GRANT OPTION)". Any level other than Global or Database
            // shows "schema.table", and a missing part shows as "?".
            var scope = g.Level switch
            {
                PrivilegeLevel.Global => "*.*",
                PrivilegeLevel.Database => $"{g.Schema ?? "?"}.*",
                _ => $"{g.Schema ?? "?"}.{g.Table ?? "?"}"
            };
            SelectedUserGrants.Add(new GrantDisplayItem
            {
                DisplayText = $"{g.Privilege} ON {scope}{(g.WithGrantOption ? " (GRANT OPTION)" : string.Empty)}"
            });
        }
    }
}
