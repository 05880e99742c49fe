/*
 * Holds the backup dialog's state and runs a backup through the backup service. InitializeAsync
 * sets the connection, loads its non-system schemas sorted by name into Schemas, and can tick one
 * of them. RunBackupAsync checks the destination and the selection, builds a request from the
 * bound options and the ticked schema names, and passes it to the backup service with a progress
 * reporter that writes to ProgressLog. IsBusy stays true while the backup runs. Failures are
 * written to the log and shown through the dialog service; ConfigureAwait(true) resumes each await
 * on the captured context, so bound properties change there.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;

namespace MelmeVel.App.ViewModels;

/// <summary>
/// A schema that can be included in a backup, with a selection switch.
/// </summary>
public sealed partial class SelectableSchema : ObservableObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SelectableSchema"/> class.
    /// </summary>
    /// <param name="name">The schema name.</param>
    public SelectableSchema(string name) => Name = name;

    /// <summary>Gets the schema name.</summary>
    public string Name { get; }

    /// <summary>
    /// The generated IsSelected property raises change notification, and RunBackupAsync reads it to
    /// pick the schema names it sends.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// State and commands behind the backup dialog.
/// </summary>
public sealed partial class BackupViewModel : ObservableObject
{
    private readonly IBackupService _backupService;
    private readonly IMetadataService _metadataService;
    private readonly IDialogService _dialogService;

    [ObservableProperty]
    private Guid _connectionId;

    [ObservableProperty]
    private BackupScope _scope = BackupScope.SelectedDatabases;

    [ObservableProperty]
    private string _destinationPath = string.Empty;

    [ObservableProperty]
    private bool _compress = true;

    [ObservableProperty]
    private bool _addDropStatements = true;

    [ObservableProperty]
    private bool _includeRoutines = true;

    [ObservableProperty]
    private bool _includeTriggers = true;

    [ObservableProperty]
    private bool _includeEvents = true;

    [ObservableProperty]
    private bool _includeViews = true;

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _progressLog = string.Empty;

    /// <summary>Gets the available schemas.</summary>
    public ObservableCollection<SelectableSchema> Schemas { get; } = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="BackupViewModel"/> class.
    /// </summary>
    /// <param name="backupService">The backup service.</param>
    /// <param name="metadataService">The metadata service.</param>
    /// <param name="dialogService">The dialog service.</param>
    public BackupViewModel(
        IBackupService backupService,
        IMetadataService metadataService,
        IDialogService dialogService)
    {
        _backupService = backupService;
        _metadataService = metadataService;
        _dialogService = dialogService;
    }

    /// <summary>
    /// Binds the dialog to a connection and loads its schemas.
    /// </summary>
    /// <param name="connectionId">The connection identifier.</param>
    /// <param name="preselectedSchema">An optional schema to pre-select for schema scope.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task InitializeAsync(Guid connectionId, string? preselectedSchema = null)
    {
        ConnectionId = connectionId;
        // Loading must finish before the lookup below, because LoadSchemasAsync clears and refills
        // Schemas.
        await LoadSchemasAsync().ConfigureAwait(true);
        if (!string.IsNullOrEmpty(preselectedSchema))
        {
            // The match ignores case, so "Sales" ticks a schema listed as "sales". With no match,
            // nothing is ticked.
            var match = Schemas.FirstOrDefault(
                s => string.Equals(s.Name, preselectedSchema, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                match.IsSelected = true;
            }
        }
    }

    /// <summary>
    /// Reloads the non-system schemas of the current connection.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    [RelayCommand]
    public async Task LoadSchemasAsync()
    {
        // Clearing first means an empty connection id or a failed load leaves an empty list rather
        // than schemas from an earlier connection.
        Schemas.Clear();
        if (ConnectionId == Guid.Empty)
        {
            return;
        }

        try
        {
            var databases = await _metadataService.GetDatabasesAsync(ConnectionId).ConfigureAwait(true);
            foreach (var database in databases
                .Where(d => !d.IsSystemSchema)
                .OrderBy(d => d.Name))
            {
                Schemas.Add(new SelectableSchema(database.Name));
            }
        }
        catch (Exception ex)
        {
            // A load failure only reaches the progress log; no dialog is shown.
            AppendLog($"Could not load database list: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        var path = await _dialogService
            .ShowSaveFileDialogAsync("Backup destination", "SQL archives (*.sql)|*.sql|All files (*.*)|*.*", "backup.sql")
            .ConfigureAwait(true);
        // An empty or null result leaves the current destination unchanged.
        if (!string.IsNullOrEmpty(path))
        {
            DestinationPath = path;
        }
    }

    [RelayCommand]
    private async Task RunBackupAsync()
    {
        if (string.IsNullOrWhiteSpace(DestinationPath))
        {
            AppendLog("A destination file is required.");
            return;
        }

        // Ticked names are gathered for every scope, but an empty list is rejected only under
        // SelectedDatabases.
        var selected = Schemas.Where(s => s.IsSelected).Select(s => s.Name).ToList();
        if (Scope == BackupScope.SelectedDatabases && selected.Count == 0)
        {
            AppendLog("Select at least one database to back up.");
            return;
        }

        IsBusy = true;
        // The log is cleared only after validation passes, so earlier messages stay visible when
        // validation fails.
        ProgressLog = string.Empty;

        try
        {
            // Progress<T> captures the current synchronization context when it is created and
            // calls AppendLog on it.
            var progress = new Progress<string>(AppendLog);
            var request = new BackupRequestDto
            {
                ConnectionId = ConnectionId,
                Scope = Scope,
                Schemas = selected,
                DestinationPath = DestinationPath,
                Compress = Compress,
                AddDropStatements = AddDropStatements,
                IncludeRoutines = IncludeRoutines,
                IncludeTriggers = IncludeTriggers,
                IncludeEvents = IncludeEvents,
                IncludeViews = IncludeViews,
                Description = Description,
            };

            await _backupService.BackupAsync(request, progress).ConfigureAwait(true);

            AppendLog($"Backup completed: {DestinationPath}");
            await _dialogService
                .ShowInformationAsync("Backup complete", $"Backup written to {DestinationPath}")
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppendLog($"Backup failed: {ex.Message}");
            await _dialogService.ShowErrorAsync("Backup failed", ex.Message).ConfigureAwait(true);
        }
        finally
        {
            // Runs on success and on failure, so the dialog never stays busy after a run.
            IsBusy = false;
        }
    }

    private void AppendLog(string message)
    {
        // Each entry gets a local time prefix and a newline, for example "[14:05:09] Backup
        // completed: out.sql".
        ProgressLog += $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
    }
}
