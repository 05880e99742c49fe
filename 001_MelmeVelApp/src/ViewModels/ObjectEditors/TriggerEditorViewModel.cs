/*
 * Backs a create-or-alter dialog for one trigger on a table. Initialize fills the bound properties
 * either with defaults (an INSERT, BEFORE trigger with an empty BEGIN/END body) or with an
 * existing trigger's values. Save checks the required fields, sends the whole trigger to the
 * object management service, and drops the old trigger if it was renamed. Drop asks for
 * confirmation first. Either command raises RequestClose on success; on failure it puts the error
 * text in StatusMessage and leaves the dialog open.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels.ObjectEditors;

/// <summary>
/// Create/alter dialog for a trigger. The body is written as the trigger's
/// executable statement(s) — typically a <c>BEGIN ... END</c> block.
/// </summary>
public sealed partial class TriggerEditorViewModel : ObservableObject
{
    private readonly IObjectManagementService _objectManagementService;
    private readonly IDialogService _dialogService;

    [ObservableProperty] private Guid _connectionId;
    [ObservableProperty] private string _schema = string.Empty;
    /// <summary>
    /// This is the name the trigger was loaded with, and it is null for a new trigger. Save and
    /// Drop use it to reach the object that already exists on the server.
    /// </summary>
    [ObservableProperty] private string? _originalName;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _tableName = string.Empty;
    [ObservableProperty] private string _event = "INSERT";
    [ObservableProperty] private string _timing = "BEFORE";
    [ObservableProperty] private string _statement = "BEGIN\n\nEND";
    /// <summary>
    /// Starts true, so Drop does nothing until Initialize has loaded an existing trigger.
    /// </summary>
    [ObservableProperty] private bool _isNew = true;
    [ObservableProperty] private string? _statusMessage;

    public TriggerEditorViewModel(
        IObjectManagementService objectManagementService,
        IDialogService dialogService)
    {
        _objectManagementService = objectManagementService;
        _dialogService = dialogService;
    }

    public event EventHandler? RequestClose;

    public void Initialize(Guid connectionId, string schema, string tableName, TriggerInfo? existing = null)
    {
        ConnectionId = connectionId;
        Schema = schema;
        TableName = tableName;

        // Every field is reset here, so one instance can be reused. For example, passing null
        // after editing "trg_a" restores INSERT, BEFORE and an empty body.
        IsNew = existing is null;
        OriginalName = existing?.Name;
        Name = existing?.Name ?? string.Empty;
        Event = existing?.Event ?? "INSERT";
        Timing = existing?.Timing ?? "BEFORE";
        Statement = existing?.Statement ?? "BEGIN\n\nEND";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Only blank text is rejected; Event and Timing are passed on exactly as they are.
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(TableName) || string.IsNullOrWhiteSpace(Statement))
        {
            StatusMessage = "A trigger name, table, and body are required.";
            return;
        }

        try
        {
            var model = new TriggerInfo
            {
                Schema = Schema,
                Name = Name,
                TableName = TableName,
                Event = Event,
                Timing = Timing,
                Statement = Statement
            };

            // ConfigureAwait(true) resumes on the captured context, so the property changes and
            // RequestClose that follow run there.
            await _objectManagementService.CreateOrAlterTriggerAsync(ConnectionId, Schema, model).ConfigureAwait(true);
            // A renamed trigger is saved under its new name, and the one it was loaded as then goes;
            // a change of case alone is no rename here.
            if (!IsNew && OriginalName is not null && !string.Equals(OriginalName, Name, StringComparison.OrdinalIgnoreCase))
            {
                // For example, a trigger loaded as "trg_old" and saved as "trg_new" is created as
                // "trg_new" and then "trg_old" is dropped. Saving it as "TRG_OLD" only runs
                // create-or-alter.
                await _objectManagementService.DropTriggerAsync(ConnectionId, Schema, OriginalName).ConfigureAwait(true);
            }

            // Reached only after the save and any drop both succeed. If the drop fails after the
            // create succeeded, control lands in the catch with the new trigger already saved.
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

        // Declining leaves both the server and the dialog unchanged.
        if (!await _dialogService.ConfirmAsync("Drop trigger", $"Drop trigger '{OriginalName}'?").ConfigureAwait(true))
        {
            return;
        }

        try
        {
            await _objectManagementService.DropTriggerAsync(ConnectionId, Schema, OriginalName).ConfigureAwait(true);
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Drop failed: {ex.Message}";
        }
    }
}
