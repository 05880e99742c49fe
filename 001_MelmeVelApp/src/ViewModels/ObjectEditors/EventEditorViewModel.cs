/*
 * Edits one scheduled database event. Initialize fills the form from an existing event or from
 * defaults. SaveAsync checks the input, sends a create-or-alter request and removes the old event
 * when the name changed, while DropAsync removes the loaded event after the user confirms. Both
 * commands raise RequestClose only on success and otherwise show the error in StatusMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels.ObjectEditors;

public sealed partial class EventEditorViewModel : ObservableObject
{
    private readonly IObjectManagementService _objectManagementService;
    private readonly IDialogService _dialogService;

    [ObservableProperty]
    private Guid _connectionId;

    [ObservableProperty]
    private string _schema = string.Empty;

    [ObservableProperty]
    private string? _originalName;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _statement = "BEGIN\n\nEND";

    [ObservableProperty]
    private bool _isRecurring = true;

    [ObservableProperty]
    private int? _intervalValue = 1;

    [ObservableProperty]
    private string _intervalUnit = "HOUR";

    [ObservableProperty]
    private DateTime? _executeAt = DateTime.Now.AddHours(1);

    [ObservableProperty]
    private string _status = "ENABLED";

    [ObservableProperty]
    private bool _isNew = true;

    [ObservableProperty]
    private string? _statusMessage;

    public EventEditorViewModel(IObjectManagementService objectManagementService, IDialogService dialogService)
    {
        _objectManagementService = objectManagementService;
        _dialogService = dialogService;
    }

    public event EventHandler? RequestClose;

    /// <summary>
    /// Every field is reset here, so a reused editor keeps nothing from an earlier event; a value
    /// missing from the given event falls back to the same default as the field initializer.
    /// </summary>
    public void Initialize(Guid connectionId, string schema, EventInfo? existing = null)
    {
        ConnectionId = connectionId;
        Schema = schema;
        // IsNew and OriginalName decide later whether a save may drop the old event and whether
        // DropAsync does anything at all.
        IsNew = existing is null;
        OriginalName = existing?.Name;
        Name = existing?.Name ?? string.Empty;
        Statement = existing?.Statement ?? "BEGIN\n\nEND";
        IsRecurring = existing?.IsRecurring ?? true;
        IntervalValue = existing?.IntervalValue ?? 1;
        IntervalUnit = existing?.IntervalUnit ?? "HOUR";
        // The fallback start time is taken at each call, one hour after the moment Initialize
        // runs.
        ExecuteAt = existing?.ExecuteAt ?? DateTime.Now.AddHours(1);
        Status = existing?.Status ?? "ENABLED";
    }

    [RelayCommand]
    async private Task SaveAsync()
    {
        // Blank or whitespace-only input stops the save before any service call, and the reason
        // goes to StatusMessage.
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Statement))
        {
            StatusMessage = "An event name and body are required.";
            return;
        }

        try
        {
            // Only the schedule matching IsRecurring is sent: a recurring event carries the
            // interval value and unit with no ExecuteAt, and a one-time event carries ExecuteAt
            // with no interval.
            await _objectManagementService.CreateOrAlterEventAsync(ConnectionId, Schema, new EventInfo
            {
                Schema = Schema,
                Name = Name,
                Statement = Statement,
                IsRecurring = IsRecurring,
                IntervalValue = IsRecurring ? IntervalValue : null,
                IntervalUnit = IsRecurring ? IntervalUnit : null,
                ExecuteAt = IsRecurring ? null : ExecuteAt,
                Status = Status
            });
            // A renamed event is saved under its new name, and the one it was loaded as then goes;
            // a change of case alone is no rename here.
            if (!IsNew && OriginalName is not null && !string.Equals(OriginalName, Name, StringComparison.OrdinalIgnoreCase))
                await _objectManagementService.DropEventAsync(ConnectionId, Schema, OriginalName);

            // If dropping the old name throws, the event under the new name already exists, but
            // the editor stays open and shows the error.
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
    }

    [RelayCommand]
    async private Task DropAsync()
    {
        // A new event has nothing stored to drop, so the command returns without asking.
        if (IsNew || OriginalName is null) return;
        if (!await _dialogService.ConfirmAsync("Drop event", $"Drop event '{OriginalName}'?")) return;

        try
        {
            await _objectManagementService.DropEventAsync(ConnectionId, Schema, OriginalName);
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Drop failed: {ex.Message}";
        }
    }
}
