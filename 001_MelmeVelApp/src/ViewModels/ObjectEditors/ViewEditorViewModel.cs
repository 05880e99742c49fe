/*
 * Backs a create-or-alter dialog for one view, with bindable properties for its name, SELECT text
 * and check option. Initialize loads either blank defaults or an existing view's values. SaveAsync
 * validates the input, writes the view through the object management service, and removes the
 * previously named view after a rename. DropAsync removes the loaded view after confirmation.
 * Success closes the dialog through RequestClose, and any exception becomes a StatusMessage
 * instead.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels.ObjectEditors;

/// <summary>
/// Create/alter dialog for a view: a name plus the <c>SELECT</c> body, with an
/// optional CHECK OPTION clause.
/// </summary>
public sealed partial class ViewEditorViewModel : ObservableObject
{
    private readonly IObjectManagementService _objectManagementService;
    private readonly IDialogService _dialogService;

    [ObservableProperty] private Guid _connectionId;
    [ObservableProperty] private string _schema = string.Empty;
    /// <summary>
    /// This holds the name the view had when it was loaded, and is null for a new view. The drop
    /// calls use it, not the edited Name.
    /// </summary>
    [ObservableProperty] private string? _originalName;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _definition = "SELECT ";
    [ObservableProperty] private string _checkOption = "NONE";
    /// <summary>
    /// Starts true, so DropAsync returns at once unless Initialize received an existing view.
    /// </summary>
    [ObservableProperty] private bool _isNew = true;
    [ObservableProperty] private string? _statusMessage;

    public ViewEditorViewModel(
        IObjectManagementService objectManagementService,
        IDialogService dialogService)
    {
        _objectManagementService = objectManagementService;
        _dialogService = dialogService;
    }

    public event EventHandler? RequestClose;

    public void Initialize(Guid connectionId, string schema, ViewInfo? existing = null)
    {
        ConnectionId = connectionId;
        Schema = schema;

        // Every property is reassigned, so a reused instance keeps nothing from the previous view.
        // With no existing view, the result is an empty name, "SELECT " and "NONE".
        IsNew = existing is null;
        OriginalName = existing?.Name;
        Name = existing?.Name ?? string.Empty;
        Definition = existing?.Definition ?? "SELECT ";
        CheckOption = existing?.CheckOption ?? "NONE";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The default "SELECT " is not blank, so only the name can fail this check on a new view.
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Definition))
        {
            StatusMessage = "A view name and SELECT definition are required.";
            return;
        }

        try
        {
            var model = new ViewInfo
            {
                Schema = Schema,
                Name = Name,
                Definition = Definition,
                CheckOption = CheckOption
            };

            // The full model, including CheckOption, goes to the service in one create-or-alter
            // call.
            await _objectManagementService.CreateOrAlterViewAsync(ConnectionId, Schema, model).ConfigureAwait(true);
            // A renamed view is saved under its new name, and the one it was loaded as then goes;
            // a change of case alone is no rename here.
            if (!IsNew && OriginalName is not null && !string.Equals(OriginalName, Name, StringComparison.OrdinalIgnoreCase))
            {
                // Runs only after the new name has been saved. Renaming "v_a" to "v_b" creates
                // "v_b" and then drops "v_a", while "v_a" to "V_A" skips this drop.
                await _objectManagementService.DropViewAsync(ConnectionId, Schema, OriginalName).ConfigureAwait(true);
            }

            // The dialog closes only after every step has succeeded; any exception above skips
            // this.
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DropAsync()
    {
        if (IsNew || OriginalName is null)
        {
            return;
        }

        // Declining the prompt returns without touching the server or StatusMessage.
        if (!await _dialogService.ConfirmAsync("Drop view", $"Drop view '{OriginalName}'?").ConfigureAwait(true))
        {
            return;
        }

        try
        {
            await _objectManagementService.DropViewAsync(ConnectionId, Schema, OriginalName).ConfigureAwait(true);
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Drop failed: {ex.Message}";
        }
    }
}
