/*
 * Collects restore options from the UI as observable properties, lets the user pick an archive
 * through the dialog service, and, after a confirmation prompt, builds a restore request for the
 * restore service. The service gets a progress reporter that appends timestamped lines to the log.
 * ConnectionId is Guid.Empty until Initialize sets it. IsBusy stays raised for the whole call and
 * is cleared in a finally block, whether the restore succeeds or throws.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;

namespace MelmeVel.App.ViewModels;

/// <summary>
/// Provides restore.
/// </summary>
public sealed partial class RestoreViewModel : ObservableObject
{
    private readonly IRestoreService _restoreService;
    private readonly IDialogService _dialogService;

    [ObservableProperty]
    private Guid _connectionId;

    [ObservableProperty]
    private string _sourcePath = string.Empty;

    [ObservableProperty]
    private string? _targetSchemaOverride;

    [ObservableProperty]
    private bool _dropExistingObjects;

    /// <summary>
    /// Defaults to true, so a request built without the user touching this option asks the service
    /// to stop at the first error.
    /// </summary>
    [ObservableProperty]
    private bool _stopOnFirstError = true;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _progressLog = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="RestoreViewModel"/> class.
    /// </summary>
    /// <param name="restoreService">Restore archives.</param>
    /// <param name="dialogService">UI confirmation and file dialogs.</param>
    public RestoreViewModel(IRestoreService restoreService, IDialogService dialogService)
    {
        _restoreService = restoreService;
        _dialogService = dialogService;
    }

    /// <summary>
    /// Initializes the value.
    /// </summary>
    /// <param name="connectionId">Connection identifier.</param>
    public void Initialize(Guid connectionId)
    {
        ConnectionId = connectionId;
    }

    /// <summary>
    /// Executes the browse operation asynchronously.
    /// </summary>
    /// <returns>Task result.</returns>
    [RelayCommand]
    private async Task BrowseAsync()
    {
        string? selected = await _dialogService.ShowOpenFileDialogAsync(
            "Select backup archive",
            "SQL archives (*.sql)|*.sql|All files (*.*)|*.*").ConfigureAwait(true);
        // A cancelled dialog yields null or empty, which leaves the previously chosen path in
        // place.
        if (!string.IsNullOrEmpty(selected))
        {
            SourcePath = selected;
        }
    }

    /// <summary>
    /// Runs the restore asynchronously.
    /// </summary>
    /// <returns>Task describing the operation.</returns>
    [RelayCommand]
    private async Task RunRestoreAsync()
    {
        // This check runs before any prompt, and its message stays visible because the log is only
        // cleared once a run is confirmed.
        if (string.IsNullOrWhiteSpace(SourcePath))
        {
            AppendLog("A source archive file is required.");
            return;
        }

        // The warning includes the drop clause only when DropExistingObjects is set.
        bool confirmed = await _dialogService.ConfirmAsync(
            "Confirm restore",
            "Restoring will execute statements from the archive against the destination connection" +
            (DropExistingObjects ? ", dropping existing objects with matching names first" : string.Empty) +
            ". Continue?").ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        IsBusy = true;
        ProgressLog = string.Empty;
        try
        {
            // Progress<T> captures the synchronization context when it is constructed, so service
            // callbacks are posted back to this UI context before they touch ProgressLog.
            Progress<string> progress = new(AppendLog);
            RestoreRequestDto request = new()
            {
                ConnectionId = ConnectionId,
                SourcePath = SourcePath,
                TargetSchemaOverride = string.IsNullOrWhiteSpace(TargetSchemaOverride) ? null : TargetSchemaOverride,
                DropExistingObjects = DropExistingObjects,
                StopOnFirstError = StopOnFirstError
            };

            // ConfigureAwait(true) resumes on the captured context, so the log, the dialogs and
            // IsBusy are updated there.
            await _restoreService.RestoreAsync(request, progress).ConfigureAwait(true);
            AppendLog("Restore completed.");
            await _dialogService.ShowInformationAsync("Restore complete", "The archive was restored successfully.").ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // The exception is caught rather than rethrown, so a failed restore ends with a log
            // line and an error dialog instead of a faulted command.
            AppendLog($"Restore failed: {exception.Message}");
            await _dialogService.ShowErrorAsync("Restore failed", exception.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void AppendLog(string message)
    {
        // Uses local time, producing lines such as "[14:05:09] Restore completed." followed by a
        // newline.
        ProgressLog += $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
    }
}
