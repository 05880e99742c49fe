/*
 * Backs a dialog that creates a MySQL user or edits an existing one, mapping global privileges to
 * checkboxes. InitializeForEditAsync fills the boxes from the user's existing grants and snapshots
 * the privilege text they produce. SaveAsync validates the input and rebuilds the grants from the
 * boxes. In edit mode it drops the grants when they match that snapshot, then calls the
 * user-management service. Failures end up in StatusMessage, and service failures are also shown
 * in an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels;

/// <summary>Yeni kullanıcı oluşturma / mevcut kullanıcı düzenleme modeli.</summary>
public sealed partial class UserEditorViewModel : ObservableObject
{
    private readonly IUserManagementService _userManagementService;
    private readonly IDialogService _dialogService;

    /// <summary>The privileges the boxes gave when an edit opened; Save applies them only if they changed.</summary>
    private string? _openedGrants;

    /// <summary>
    /// Passed unchanged to every service call SaveAsync makes.
    /// </summary>
    [ObservableProperty]
    private Guid _connectionId;

    /// <summary>
    /// Decides which fields SaveAsync requires and whether it creates a user or changes an existing
    /// one.
    /// </summary>
    [ObservableProperty]
    private bool _isEditMode;

    /// <summary>
    /// Unlike the other four privilege boxes, CREATE and DROP start unticked in create mode.
    /// </summary>
    [ObservableProperty]
    private bool _createPrivilege;
    [ObservableProperty]
    private bool _dropPrivilege;
    /// <summary>
    /// Only SaveAsync writes this, on each failure path; a successful save leaves the previous text
    /// in place.
    /// </summary>
    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Stays true while service calls run and is reset in SaveAsync's finally block, even when a
    /// call throws.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _userName = string.Empty;

    /// <summary>Yeni kullanıcının bağlanacağı host; %=Herhangi.</summary>
    [ObservableProperty]
    private string _host = "%";

    /// <summary>
    /// Empty in edit mode means the current password is kept.
    /// </summary>
    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    /// <summary>
    /// Master switch: when false, BuildGlobalGrants returns no grants whatever the other boxes say.
    /// </summary>
    [ObservableProperty]
    private bool _grantGlobalPrivileges = true;

    /// <summary>Tüm yetkileri sec: <c>ALL PRIVILEGES</c>; yok ise seçilenler alt yetki satırıyla.</summary>
    [ObservableProperty]
    private bool _grantAllGlobal = true;

    /// <summary>
    /// The individual boxes only count when GrantAllGlobal is false.
    /// </summary>
    [ObservableProperty]
    private bool _selectPrivilege = true;

    [ObservableProperty]
    private bool _insertPrivilege = true;

    [ObservableProperty]
    private bool _updatePrivilege = true;

    [ObservableProperty]
    private bool _deletePrivilege = true;

    public UserEditorViewModel(IUserManagementService userManagementService, IDialogService dialogService)
    {
        _userManagementService = userManagementService;
        _dialogService = dialogService;
    }

    /// <summary>Dialog başlığı — düzenlemede hedef kullanıcı görünsün.</summary>
    public string DialogTitle => IsEditMode
        ? $"Kullanıcı düzenle — {UserName}@{Host}"
        : "Yeni MySQL kullanıcısı";

    /// <summary>
    /// Resets every editable field to the create defaults and completes synchronously.
    /// StatusMessage and the edit snapshot keep their values, and create mode never reads the
    /// snapshot.
    /// </summary>
    public Task InitializeForCreateAsync(Guid connectionId)
    {
        ConnectionId = connectionId;
        IsEditMode = false;
        UserName = string.Empty;
        Host = "%";
        Password = string.Empty;
        ConfirmPassword = string.Empty;
        GrantGlobalPrivileges = true;
        GrantAllGlobal = true;
        SelectPrivilege = true;
        InsertPrivilege = true;
        UpdatePrivilege = true;
        DeletePrivilege = true;
        CreatePrivilege = false;
        DropPrivilege = false;
        return Task.CompletedTask;
    }

    public Task InitializeForEditAsync(Guid connectionId, UserInfo user)
    {
        ConnectionId = connectionId;
        IsEditMode = true;
        UserName = user.UserName;
        Host = user.Host;
        Password = string.Empty;
        ConfirmPassword = string.Empty;
        // The snapshot must come after the boxes are filled so it matches what the dialog first
        // shows. Boxes that ApplyExistingGrants leaves untouched keep their earlier values, and
        // those values go into the snapshot too.
        ApplyExistingGrants(user.Grants);
        _openedGrants = GrantsText(BuildGlobalGrants());
        return Task.CompletedTask;
    }

    public async Task<bool> SaveAsync()
    {
        // User name and password are required only when creating, because an edit targets an
        // existing account.
        if (!IsEditMode && string.IsNullOrWhiteSpace(UserName))
        {
            StatusMessage = "Kullanıcı adı gerekli.";
            return false;
        }

        if (!IsEditMode && string.IsNullOrWhiteSpace(Password))
        {
            StatusMessage = "Yeni kullanıcı için şifre gerekli.";
            return false;
        }

        // The confirmation is checked only when a password was typed, using an exact ordinal
        // match.
        if (!string.IsNullOrEmpty(Password) && Password != ConfirmPassword)
        {
            StatusMessage = "Şifreler eşleşmiyor.";
            return false;
        }

        var grants = BuildGlobalGrants();
        // Example: the boxes opened as SELECT and INSERT, so the snapshot is "SELECT, INSERT". If
        // they still read that, the list is emptied and only a password change can happen. An edit
        // that unticks every box also produces an empty list and takes the same path.
        if (IsEditMode && GrantsText(grants) == _openedGrants)
        {
            grants = [];
        }

        IsBusy = true;
        try
        {
            // With no privileges selected, a new user is created bare, and an edited user whose
            // boxes are as they opened only gets a password change if one was entered. Either way
            // it reports success.
            if (grants.Count == 0)
            {
                if (!IsEditMode)
                {
                    // Creating trims the name and host, so stray spaces typed in the dialog never
                    // reach the server.
                    await _userManagementService.CreateUserAsync(
                        ConnectionId, UserName.Trim(), Host.Trim(), Password).ConfigureAwait(true);
                }
                else if (!string.IsNullOrWhiteSpace(Password))
                {
                    await _userManagementService.ChangePasswordAsync(
                        ConnectionId, UserName, Host, Password).ConfigureAwait(true);
                }

                return true;
            }

            PrivilegeApplyResult result;
            if (!IsEditMode)
            {
                result = await _userManagementService.CreateUserWithPrivilegesAsync(
                    ConnectionId, UserName.Trim(), Host.Trim(), Password, grants).ConfigureAwait(true);
            }
            else
            {
                // The password is changed before privileges are applied. If it throws, no
                // privileges are sent and the catch below reports the error.
                if (!string.IsNullOrWhiteSpace(Password))
                {
                    await _userManagementService.ChangePasswordAsync(
                        ConnectionId, UserName, Host, Password).ConfigureAwait(true);
                }

                result = await _userManagementService.ApplyPrivilegesAsync(
                    ConnectionId, UserName.Trim(), Host.Trim(), grants).ConfigureAwait(true);
            }

            if (!result.Succeeded)
            {
                // Falls back to a generic message when the service gives none.
                StatusMessage = result.Message ?? "Yetkiler verilemedi.";
                await _dialogService.ShowErrorAsync("Yetki hatası", StatusMessage).ConfigureAwait(true);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from any service call land here, and access-denied messages are reworded
            // for the user.
            StatusMessage = ExplainPrivilegeError(ex.Message);
            await _dialogService.ShowErrorAsync("Kaydetme hatası", StatusMessage).ConfigureAwait(true);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Düzenleme açıldığında mevcut global yetkileri checkbox'lara yansıtır.</summary>
    private void ApplyExistingGrants(IReadOnlyList<GrantInfo>? grants)
    {
        // A null list is treated as empty, which unticks the master switch below.
        if (grants == null)
        {
            grants = Array.Empty<GrantInfo>();
        }

        // Only global grants are shown. USAGE is dropped because it carries no rights, so a user
        // holding only USAGE counts as having no global privileges.
        var globalGrants = grants
            .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Privilege) && g.Level == PrivilegeLevel.Global)
            .Where(g => !string.Equals(g.Privilege, "USAGE", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Without global grants only the master switch is turned off; the other boxes keep their
        // current values.
        if (globalGrants.Count == 0)
        {
            GrantGlobalPrivileges = false;
            return;
        }

        GrantGlobalPrivileges = true;
        // Matches a whole privilege name without regard to case, so "select" matches SELECT but
        // "SELECT, INSERT" does not.
        bool Has(string privilege) => globalGrants.Any(g => string.Equals(g.Privilege, privilege, StringComparison.OrdinalIgnoreCase));

        // A global ALL PRIVILEGES checks the all-privileges box. The individual boxes are then left
        // at whatever values they held before.
        if (Has("ALL PRIVILEGES"))
        {
            GrantAllGlobal = true;
            return;
        }

        // From here on each box shows whether the account holds that global privilege by name, so
        // CREATE USER does not check CREATE.
        GrantAllGlobal = false;
        SelectPrivilege = Has("SELECT");
        InsertPrivilege = Has("INSERT");
        UpdatePrivilege = Has("UPDATE");
        DeletePrivilege = Has("DELETE");
        CreatePrivilege = Has("CREATE");
        DropPrivilege = Has("DROP");
    }

    /// <summary>
    /// Any message containing "Access denied", in any case, is replaced with advice to connect with
    /// a fully privileged admin account; other messages pass through unchanged.
    /// </summary>
    private static string ExplainPrivilegeError(string mysqlMessage)
    {
        if (!mysqlMessage.Contains("Access denied", StringComparison.OrdinalIgnoreCase))
        {
            return mysqlMessage;
        }

        return "Bağlı MySQL hesabının GRANT yetkisi yetersiz. Tam yetkili bir admin hesabıyla bağlanın " +
               "veya sunucu yöneticisinden yetki isteyin.";
    }

    /// <summary>
    /// Joins the privilege names with ";". The comparison with the snapshot depends on order, which
    /// stays stable because BuildGlobalGrants always adds the privileges in the same order.
    /// </summary>
    private static string GrantsText(List<GrantInfo> grants) => string.Join(";", grants.Select(g => g.Privilege));

    /// <summary>
    /// Yields at most one global grant: nothing, ALL PRIVILEGES, or a single comma-joined list.
    /// Example: with SELECT and DELETE ticked and GrantAllGlobal off, the result is one grant with
    /// Privilege "SELECT, DELETE".
    /// </summary>
    private List<GrantInfo> BuildGlobalGrants()
    {
        if (!GrantGlobalPrivileges)
        {
            return [];
        }

        if (GrantAllGlobal)
        {
            return
            [
                new GrantInfo { Privilege = "ALL PRIVILEGES", Level = PrivilegeLevel.Global }
            ];
        }

        var tokens = new List<string>();
        if (SelectPrivilege)
        {
            tokens.Add("SELECT");
        }

        if (InsertPrivilege)
        {
            tokens.Add("INSERT");
        }

        if (UpdatePrivilege)
        {
            tokens.Add("UPDATE");
        }

        if (DeletePrivilege)
        {
            tokens.Add("DELETE");
        }

        if (CreatePrivilege)
        {
            tokens.Add("CREATE");
        }

        if (DropPrivilege)
        {
            tokens.Add("DROP");
        }

        // With the master switch on but no box ticked, the result is still empty, so SaveAsync
        // applies no privileges.
        return tokens.Count == 0
            ? []
            : [new GrantInfo { Privilege = string.Join(", ", tokens), Level = PrivilegeLevel.Global }];
    }
}
