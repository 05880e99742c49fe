/*
 * Lists the objects of one schema in a chosen category (tables, views, procedures, functions,
 * triggers or events) and turns user actions on them into events for the host to handle.
 * InitializeAsync stores the connection and schema, makes sure a session is open and loads the
 * list, and each later category change reloads it through OnSelectedCategoryChanged.
 * LoadObjectsAsync fetches metadata, sorts it by name and maps each entry into a
 * DatabaseObjectItem. A version counter lets only the newest load write to Items, StatusMessage
 * and IsBusy. The command handlers raise TableOpenRequested, TableDesignRequested,
 * ScriptOpenRequested or NewTableRequested with the connection, the schema and, where needed, the
 * item name.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;

namespace MelmeVel.App.ViewModels;

/// <summary>
/// MySQL Workbench tarzinda secilen alt baslige gore sag tarafta nesne listeleyen belge.
/// </summary>
public sealed partial class DatabaseObjectBrowserViewModel : DocumentViewModelBase
{
    private readonly IMetadataService _metadataService;
    private readonly IConnectionService _connectionService;
    private readonly ISessionService _sessionService;
    /// <summary>
    /// Incremented at the start of each load. A load whose captured value no longer matches has
    /// been overtaken and stops touching shared state.
    /// </summary>
    private int _loadVersion;

    public DatabaseObjectBrowserViewModel(
        IMetadataService metadataService,
        IConnectionService connectionService,
        ISessionService sessionService)
    {
        _metadataService = metadataService;
        _connectionService = connectionService;
        _sessionService = sessionService;
    }

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private Guid _connectionId;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NewObjectCommand))]
    private string _schema = string.Empty;
    [ObservableProperty] private string _headerText = string.Empty;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private DatabaseObjectCategory _selectedCategory = DatabaseObjectCategory.Tables;
    [ObservableProperty] private DatabaseObjectItem? _selectedItem;

    public ObservableCollection<DatabaseObjectItem> Items { get; } = new();

    /// <summary>
    /// These are computed from other properties and raise no change notifications of their own.
    /// OnSelectedCategoryChanged and OnSelectedItemChanged raise them by hand, while CanCreate is
    /// refreshed through the attribute on _schema.
    /// </summary>
    public bool IsTableCategory => SelectedCategory == DatabaseObjectCategory.Tables;
    public bool CanDesign => IsTableCategory && SelectedItem is not null;
    public bool CanOpen => SelectedItem is not null;
    public bool CanCreate => !string.IsNullOrEmpty(Schema);

    /// <summary>Tabloyu sorgu editorunde ilk 100 satiri getirerek acar.</summary>
    public event Action<Guid, string, string>? TableOpenRequested;

    /// <summary>Tabloyu tasarim (sutun) sekmesinde acar.</summary>
    public event Action<Guid, string, string>? TableDesignRequested;
    /// <summary>
    /// Raised for views, routines, triggers and events, and carries the object type so the handler
    /// can tell what kind of object to show.
    /// </summary>
    public event Action<Guid, string, string, ObjectType>? ScriptOpenRequested;
    public event Action<Guid, string>? NewTableRequested;

    /// <summary>
    /// Expects a non-empty connection id and schema. With either missing, LoadObjectsAsync returns
    /// without loading anything.
    /// </summary>
    public async Task InitializeAsync(Guid connectionId, string schema)
    {
        ConnectionId = connectionId;
        Schema = schema;
        Title = schema;
        HeaderText = schema;
        // If the category was not already Tables, this assignment starts a fire-and-forget load
        // through OnSelectedCategoryChanged. The explicit load below then takes a newer version,
        // so the earlier load stops adding items.
        SelectedCategory = DatabaseObjectCategory.Tables;

        // ConfigureAwait(true) resumes on the captured context, so Items and the bound properties
        // are changed on the UI thread.
        await EnsureConnectedAsync(connectionId).ConfigureAwait(true);
        await LoadObjectsAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Drops the cached metadata for this connection first, so the reload reads fresh data
        // rather than a cached list.
        _metadataService.InvalidateCache(ConnectionId);
        await LoadObjectsAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private void OpenSelected()
    {
        var item = SelectedItem;
        // CanOpen only checks the selection, so the connection and schema are checked here as
        // well. If any of them is missing, no event is raised.
        if (item is null || ConnectionId == Guid.Empty || string.IsNullOrEmpty(Schema))
        {
            return;
        }

        // Tables are opened as data; every other object type goes to ScriptOpenRequested.
        if (item.ObjectType == ObjectType.Table)
        {
            TableOpenRequested?.Invoke(ConnectionId, Schema, item.Name);
            return;
        }

        ScriptOpenRequested?.Invoke(ConnectionId, Schema, item.Name, item.ObjectType);
    }

    [RelayCommand(CanExecute = nameof(CanDesign))]
    private void DesignSelected()
    {
        var item = SelectedItem;
        if (item is null || ConnectionId == Guid.Empty || string.IsNullOrEmpty(Schema))
        {
            return;
        }

        TableDesignRequested?.Invoke(ConnectionId, Schema, item.Name);
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private void NewObject()
    {
        if (ConnectionId == Guid.Empty || string.IsNullOrEmpty(Schema))
        {
            return;
        }

        // Only the Tables category has a handler, so in the other categories this command does
        // nothing even when CanCreate allows it.
        if (SelectedCategory == DatabaseObjectCategory.Tables)
        {
            NewTableRequested?.Invoke(ConnectionId, Schema);
        }
    }

    /// <summary>
    /// Each Select command only sets the category, and the reload happens in
    /// OnSelectedCategoryChanged. Choosing the category that is already selected raises no change
    /// and so does not reload.
    /// </summary>
    [RelayCommand]
    private void SelectTables()
    {
        SelectedCategory = DatabaseObjectCategory.Tables;
    }

    [RelayCommand]
    private void SelectViews()
    {
        SelectedCategory = DatabaseObjectCategory.Views;
    }

    [RelayCommand]
    private void SelectProcedures()
    {
        SelectedCategory = DatabaseObjectCategory.Procedures;
    }

    [RelayCommand]
    private void SelectFunctions()
    {
        SelectedCategory = DatabaseObjectCategory.Functions;
    }

    [RelayCommand]
    private void SelectTriggers()
    {
        SelectedCategory = DatabaseObjectCategory.Triggers;
    }

    [RelayCommand]
    private void SelectEvents()
    {
        SelectedCategory = DatabaseObjectCategory.Events;
    }

    private async Task LoadObjectsAsync()
    {
        if (ConnectionId == Guid.Empty || string.IsNullOrEmpty(Schema))
        {
            return;
        }

        IsBusy = true;
        // The list is cleared before any await, so it stays empty while the fetch runs and a stale
        // selection cannot be opened.
        Items.Clear();
        SelectedItem = null;
        // A load that a newer one (a quick second category click) has overtaken adds nothing and
        // leaves the status and busy flag to the newer load.
        int version = ++_loadVersion;
        // This local helper captures the version of its own load. Items from an overtaken load are
        // dropped one by one, so a load that is overtaken partway through its loop stops adding at
        // that point.
        void Add(DatabaseObjectItem item)
        {
            if (version == _loadVersion) Items.Add(item);
        }

        try
        {
            await EnsureConnectedAsync(ConnectionId).ConfigureAwait(true);

            switch (SelectedCategory)
            {
                case DatabaseObjectCategory.Tables:
                    // Results are sorted by name here. EstimatedRowCount is formatted with group
                    // separators of the current culture, for example 1234567 becomes "1,234,567"
                    // in an English culture. A null count leaves Rows null.
                    foreach (var t in (await _metadataService.GetTablesAsync(ConnectionId, Schema).ConfigureAwait(true))
                        .OrderBy(t => t.Name))
                    {
                        Add(new DatabaseObjectItem
                        {
                            Name = t.Name,
                            Rows = t.EstimatedRowCount?.ToString("N0"),
                            Engine = t.Engine,
                            Comment = t.Comment,
                            ObjectType = ObjectType.Table
                        });
                    }
                    break;

                case DatabaseObjectCategory.Views:
                    foreach (var v in (await _metadataService.GetViewsAsync(ConnectionId, Schema).ConfigureAwait(true))
                        .OrderBy(v => v.Name))
                    {
                        Add(new DatabaseObjectItem
                        {
                            Name = v.Name,
                            Comment = v.IsUpdatable ? "Güncellenebilir" : null,
                            ObjectType = ObjectType.View
                        });
                    }
                    break;

                case DatabaseObjectCategory.Procedures:
                case DatabaseObjectCategory.Functions:
                    // Procedures and functions come from one routine query. Both categories fetch
                    // all routines and keep only the matching kind.
                    var routineType = SelectedCategory == DatabaseObjectCategory.Procedures
                        ? ObjectType.Procedure
                        : ObjectType.Function;

                    foreach (var r in (await _metadataService.GetRoutinesAsync(ConnectionId, Schema).ConfigureAwait(true))
                        .Where(r => r.RoutineType == routineType)
                        .OrderBy(r => r.Name))
                    {
                        Add(new DatabaseObjectItem
                        {
                            Name = r.Name,
                            Engine = r.ReturnType,
                            Comment = r.Comment,
                            ObjectType = routineType
                        });
                    }
                    break;

                case DatabaseObjectCategory.Triggers:
                    foreach (var t in (await _metadataService.GetTriggersAsync(ConnectionId, Schema).ConfigureAwait(true))
                        .OrderBy(t => t.Name))
                    {
                        // Summarises timing, event and target table. For example, Timing BEFORE,
                        // Event INSERT and TableName orders give "BEFORE INSERT → orders".
                        Add(new DatabaseObjectItem
                        {
                            Name = t.Name,
                            Comment = $"{t.Timing} {t.Event} → {t.TableName}",
                            ObjectType = ObjectType.Trigger
                        });
                    }
                    break;

                case DatabaseObjectCategory.Events:
                    foreach (var e in (await _metadataService.GetEventsAsync(ConnectionId, Schema).ConfigureAwait(true))
                        .OrderBy(e => e.Name))
                    {
                        Add(new DatabaseObjectItem
                        {
                            Name = e.Name,
                            Comment = e.Status,
                            ObjectType = ObjectType.Event
                        });
                    }
                    break;
            }

            // Counts the items this load added, for example 12 tables give "12 nesne".
            if (version == _loadVersion) StatusMessage = $"{Items.Count} nesne";
        }
        catch (Exception ex)
        {
            // Any failure, including a failed connection attempt, is shown in the status instead
            // of being thrown. The unawaited call in OnSelectedCategoryChanged depends on this.
            if (version == _loadVersion) StatusMessage = $"Yüklenemedi: {ex.Message}";
        }
        finally
        {
            if (version == _loadVersion) IsBusy = false;
        }
    }

    /// <summary>
    /// Opens and registers a session only when the session service does not list the id as open. An
    /// exception from OpenConnectionAsync goes to the caller.
    /// </summary>
    private async Task EnsureConnectedAsync(Guid connectionId)
    {
        if (_sessionService.OpenConnectionIds.Contains(connectionId))
        {
            return;
        }

        var session = await _connectionService.OpenConnectionAsync(connectionId).ConfigureAwait(true);
        _sessionService.RegisterOpenConnection(connectionId, session);
    }

    partial void OnSelectedCategoryChanged(DatabaseObjectCategory value)
    {
        OnPropertyChanged(nameof(IsTableCategory));
        OnPropertyChanged(nameof(CanDesign));
        DesignSelectedCommand.NotifyCanExecuteChanged();
        // The task is discarded because LoadObjectsAsync handles its own errors.
        _ = LoadObjectsAsync();
    }

    partial void OnSelectedItemChanged(DatabaseObjectItem? value)
    {
        // A change of selection affects both CanOpen and CanDesign, so both properties and both
        // commands are refreshed.
        OnPropertyChanged(nameof(CanOpen));
        OnPropertyChanged(nameof(CanDesign));
        OpenSelectedCommand.NotifyCanExecuteChanged();
        DesignSelectedCommand.NotifyCanExecuteChanged();
    }
}
