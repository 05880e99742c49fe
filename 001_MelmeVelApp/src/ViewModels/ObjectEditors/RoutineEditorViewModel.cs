/*
 * Edits one database routine: Initialize fills the bound fields and the parameter list from an
 * existing RoutineInfo or from defaults, the commands change the parameter list, and SaveAsync or
 * DropAsync hand the result to the object management service. Initialize should run before any
 * command so that ConnectionId, Schema and OriginalName point at the right routine. A successful
 * save or drop raises RequestClose, while a failure is shown through StatusMessage and the editor
 * stays open.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels.ObjectEditors;

/// <summary>
/// Editor for routines (procedures, scalar functions, table-valued functions).
/// </summary>
public sealed partial class RoutineEditorViewModel : ObservableObject
{
    private readonly IObjectManagementService _objectManagementService;
    private readonly IDialogService _dialogService;

    [ObservableProperty]
    private Guid _connectionId;

    [ObservableProperty]
    private string _schema = string.Empty;

    /// <summary>
    /// Name the routine was loaded under, or null for a new one; Save drops it after a rename and
    /// Drop targets it.
    /// </summary>
    [ObservableProperty]
    private string? _originalName;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private ObjectType _routineType = ObjectType.Procedure;

    /// <summary>
    /// Initialize falls back to this same body, so keep both in step.
    /// </summary>
    [ObservableProperty]
    private string _definition = "BEGIN\n\nEND";

    [ObservableProperty]
    private string? _returnType;

    [ObservableProperty]
    private bool _isDeterministic;

    [ObservableProperty]
    private string _dataAccess = "CONTAINS SQL";

    [ObservableProperty]
    private bool _isNew = true;

    [ObservableProperty]
    private string? _statusMessage;

    public ObservableCollection<RoutineParameterInfo> Parameters { get; } =
        new ObservableCollection<RoutineParameterInfo>();

    public RoutineEditorViewModel(
        IObjectManagementService objectManagementService,
        IDialogService dialogService)
    {
        _objectManagementService = objectManagementService;
        _dialogService = dialogService;
    }

    /// <summary>Raised when the hosting tab should be closed.</summary>
    public event EventHandler? RequestClose;

    /// <summary>Initializes for either a new or an existing routine.</summary>
    public void Initialize(Guid connectionId, string schema, ObjectType routineType, RoutineInfo? existing = null)
    {
        ConnectionId = connectionId;
        Schema = schema;
        RoutineType = routineType;
        // Drop does nothing for a new routine, and Save never drops an old name for it.
        IsNew = existing is null;
        OriginalName = existing?.Name;
        Name = existing?.Name ?? string.Empty;
        Definition = existing?.Definition ?? "BEGIN\n\nEND";
        ReturnType = existing?.ReturnType;
        IsDeterministic = existing?.IsDeterministic ?? false;
        DataAccess = existing?.DataAccess ?? "CONTAINS SQL";
        // Cleared first so a reused editor keeps no parameters from the previous routine.
        Parameters.Clear();
        foreach (var parameter in existing?.Parameters ?? Array.Empty<RoutineParameterInfo>())
        {
            Parameters.Add(parameter);
        }
    }

    [RelayCommand]
    private void AddParameter()
    {
        // Name and position come from the count before the add: with two parameters the new one is
        // p3 at position 3. Removal does not renumber, so after removing p1 from p1 and p2, the
        // next one added is again named p2 at position 2.
        Parameters.Add(new RoutineParameterInfo
        {
            Name = $"p{Parameters.Count + 1}",
            DataType = "INT",
            OrdinalPosition = Parameters.Count + 1
        });
    }

    [RelayCommand]
    private void RemoveParameter(RoutineParameterInfo? parameter)
    {
        // A null argument, such as no selected row, is ignored.
        if (parameter is not null)
        {
            Parameters.Remove(parameter);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Whitespace alone counts as empty; no service call is made and the editor stays open.
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Definition))
        {
            StatusMessage = "A routine name and body are required.";
            return;
        }

        try
        {
            var info = new RoutineInfo
            {
                Schema = Schema,
                Name = Name,
                RoutineType = RoutineType,
                Definition = Definition,
                Parameters = Parameters.ToArray(),
                ReturnType = ReturnType,
                IsDeterministic = IsDeterministic,
                DataAccess = DataAccess
            };

            // Create or alter comes before any drop, so if it throws, the routine under the old
            // name is left in place.
            await _objectManagementService.CreateOrAlterRoutineAsync(ConnectionId, Schema, info)
                .ConfigureAwait(true);
            // A renamed routine is saved under its new name, and the one it was loaded as then goes;
            // a change of case alone is no rename here.
            if (!IsNew && OriginalName is not null && !string.Equals(OriginalName, Name, StringComparison.OrdinalIgnoreCase))
            {
                // Loaded as GetUser and saved as GetUsers, GetUsers is created and then GetUser is
                // dropped; saved as getuser, nothing is dropped. If this drop fails, both routines
                // remain and the error is shown.
                await _objectManagementService.DropRoutineAsync(ConnectionId, Schema, OriginalName, RoutineType)
                    .ConfigureAwait(true);
            }

            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Any exception from either call ends up here, and the tab stays open.
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task DropAsync()
    {
        // An unsaved routine has nothing in the database to drop.
        if (IsNew || OriginalName is null)
        {
            return;
        }

        // The prompt names OriginalName, the routine actually dropped, not the edited Name.
        var confirmed = await _dialogService
            .ConfirmAsync("Drop routine", $"Drop {RoutineType} '{OriginalName}'?")
            .ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        try
        {
            await _objectManagementService.DropRoutineAsync(ConnectionId, Schema, OriginalName, RoutineType)
                .ConfigureAwait(true);
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // The tab stays open so the message can be read.
            StatusMessage = "Drop failed: " + ex.Message;
        }
    }
}
