/*
 * Compares the schemas of two saved connections and can apply the generated synchronization script
 * to the target. LoadConnectionsAsync fills the connection list that the source and target are
 * picked from. CompareAsync checks the selections, builds a request from the five object-type
 * flags, and copies the returned diffs and script into bound properties. ApplyScriptAsync asks for
 * confirmation, runs the script against the target connection, then compares again so the list
 * shows the schema after the change. Both commands share IsBusy and StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels;

/// <summary>Schema comparison and synchronization screen.</summary>
public sealed partial class SchemaCompareViewModel : ObservableObject
{
    private readonly ISchemaComparisonService _schemaComparisonService;
    private readonly IConnectionService _connectionService;
    private readonly IDialogService _dialogService;

    public SchemaCompareViewModel(ISchemaComparisonService schemaComparisonService, IConnectionService connectionService, IDialogService dialogService)
    {
        _schemaComparisonService = schemaComparisonService;
        _connectionService = connectionService;
        _dialogService = dialogService;
    }

    public ObservableCollection<ConnectionProfile> AvailableConnections { get; } = new();
    public ObservableCollection<SchemaObjectDiff> Differences { get; } = new();

    [ObservableProperty]
    private ConnectionProfile? _sourceConnection;

    [ObservableProperty]
    private string _sourceSchema = string.Empty;

    [ObservableProperty]
    private ConnectionProfile? _targetConnection;

    [ObservableProperty]
    private string _targetSchema = string.Empty;

    [ObservableProperty]
    private bool _compareTables = true;

    [ObservableProperty]
    private bool _compareViews = true;

    [ObservableProperty]
    private bool _compareRoutines = true;

    [ObservableProperty]
    private bool _compareTriggers = true;

    [ObservableProperty]
    private bool _compareEvents = true;

    [ObservableProperty]
    private string? _synchronizationScript;

    [ObservableProperty]
    private SchemaObjectDiff? _selectedDifference;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _statusMessage;

    [RelayCommand]
    public async Task LoadConnectionsAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so the bound collection below is
        // changed on the thread that captured it, typically the UI thread.
        var connections = await _connectionService.GetAllConnectionsAsync().ConfigureAwait(true);
        // The list is rebuilt on each call rather than merged, so reloading never produces
        // duplicate entries.
        AvailableConnections.Clear();
        foreach (var connection in connections.OrderBy(c => c.Name))
        {
            AvailableConnections.Add(connection);
        }
    }

    [RelayCommand]
    private async Task CompareAsync()
    {
        // A schema name of only whitespace counts as missing. The early return leaves IsBusy
        // untouched and keeps the previous diffs and script on screen.
        if (SourceConnection is null || TargetConnection is null
            || string.IsNullOrWhiteSpace(SourceSchema) || string.IsNullOrWhiteSpace(TargetSchema))
        {
            StatusMessage = "Select a source and target connection/schema.";
            return;
        }

        IsBusy = true;
        // Clearing before the service call means a failed comparison leaves no stale diffs or
        // script. With the script null, ApplyScriptAsync then has nothing to apply.
        Differences.Clear();
        SynchronizationScript = null;
        try
        {
            var request = new SchemaCompareRequestDto
            {
                SourceConnectionId = SourceConnection.Id,
                SourceSchema = SourceSchema,
                TargetConnectionId = TargetConnection.Id,
                TargetSchema = TargetSchema,
                CompareTables = CompareTables,
                CompareViews = CompareViews,
                CompareRoutines = CompareRoutines,
                CompareTriggers = CompareTriggers,
                CompareEvents = CompareEvents,
            };

            var result = await _schemaComparisonService.CompareAsync(request).ConfigureAwait(true);
            foreach (var diff in result.ObjectDiffs)
            {
                Differences.Add(diff);
            }

            SynchronizationScript = result.SynchronizationScript;
            // For example, ChangedObjectCount 3 with 10 diff entries gives "3 object(s) differ out
            // of 10 compared."
            StatusMessage = $"{result.ChangedObjectCount} object(s) differ out of {result.ObjectDiffs.Count} compared.";
        }
        catch (Exception ex)
        {
            // Comparison errors only set the status text. The apply command also shows an error
            // dialog.
            StatusMessage = "Comparison failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ApplyScriptAsync()
    {
        // Returns without any status text when no script exists or the target connection was
        // cleared.
        if (string.IsNullOrWhiteSpace(SynchronizationScript) || TargetConnection is null)
        {
            return;
        }

        var confirmed = await _dialogService.ConfirmAsync(
            "Apply synchronization script",
            $"Apply the generated script to '{TargetConnection.Name}' ({TargetSchema})? This will modify the target schema.").ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _schemaComparisonService.ApplySynchronizationScriptAsync(TargetConnection.Id, SynchronizationScript).ConfigureAwait(true);
            StatusMessage = "Synchronization script applied successfully.";
            // CompareAsync catches its own errors and sets IsBusy false in its own finally. Its
            // summary also replaces the success message set just above.
            await CompareAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Apply failed: " + ex.Message;
            // Apply failures are reported in two places, the status line and a modal error dialog.
            await _dialogService.ShowErrorAsync("Apply failed", ex.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
