/*
 * Runs the studio's main window: it holds the open document tabs and the selected tab, the panel
 * visibility flags, and the status, connection and license texts that the view binds to. The
 * constructor wires object-tree and session events to handlers that open table designers, script
 * editors and database browsers as tabs and refresh the status and connection bars. Most commands
 * first resolve a connection, taking the selected tree node before the session's active
 * connection. They then resolve a view model from the service provider and either show its dialog
 * or add it as a tab. Theme and language commands apply the change at once, then try to save it to
 * settings and ignore any save failure.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.App.ViewModels.Tree;
using MelmeVel.App.Services;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Constants;
using MelmeVel.Core.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVel.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Resolves every tool view model and tab on demand. GetRequiredService is used for those,
    /// while the settings service is fetched with GetService so persistence is skipped when none is
    /// registered.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IDialogService _dialogService;
    private readonly IThemeService _themeService;
    private readonly ILocalizationService _localizationService;
    private readonly ISessionService _sessionService;
    private readonly IMetadataService _metadataService;
    private readonly TableDataWindowService _tableDataWindowService;
    private readonly UserManagementWindowService _userManagementWindowService;
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// Holds the open tabs. AddDocument adds to it and also hooks CloseRequested so a tab can
    /// remove itself, and CloseTab removes tabs directly.
    /// </summary>
    public ObservableCollection<DocumentViewModelBase> Documents { get; } = new();

    /// <summary>
    /// Save, Run, Stop and Refresh branch on this tab's runtime type. AddDocument points it at each
    /// new tab, and OpenOrFocusDatabaseBrowser points it at an existing browser.
    /// </summary>
    [ObservableProperty]
    private DocumentViewModelBase? _selectedDocument;

    [ObservableProperty]
    private bool _isObjectExplorerVisible = true;

    [ObservableProperty]
    private bool _isPropertiesVisible;

    [ObservableProperty]
    private bool _isOutputVisible = true;

    /// <summary>
    /// UpdateStatusBar puts this default text back whenever it receives no connection id.
    /// </summary>
    [ObservableProperty]
    private string _statusConnectionText = "Not connected";

    [ObservableProperty]
    private string? _statusServerVersion;

    /// <summary>
    /// Row count and duration are set only by UpdateExecutionStatus, after a Run, so they keep
    /// showing the last run until the next one.
    /// </summary>
    [ObservableProperty]
    private string? _statusRowCount;

    [ObservableProperty]
    private string? _statusDuration;

    /// <summary>
    /// AppendOutput adds one timestamped line per event to this text.
    /// </summary>
    [ObservableProperty]
    private string _outputLog = string.Empty;

    /// <summary>
    /// UpdateConnectionBar makes this true exactly when it is given a non-null connection id.
    /// </summary>
    [ObservableProperty]
    private bool _isServerConnected;

    [ObservableProperty]
    private string? _activeConnectionBarText;

    /// <summary>
    /// Badge and tooltip keep these defaults until UpdateLicenseBadgeAsync finishes. The badge also
    /// returns to "PRO" if the license lookup throws.
    /// </summary>
    [ObservableProperty]
    private string _licenseBadgeText = "PRO";

    [ObservableProperty]
    private string _licenseBadgeTooltip = "GalletiaDB Studio Lisans";

    public MainViewModel(
        IServiceProvider serviceProvider,
        ObjectTreeViewModel tree,
        IDialogService dialogService,
        IThemeService themeService,
        ILocalizationService localizationService,
        ISessionService sessionService,
        IMetadataService metadataService,
        TableDataWindowService tableDataWindowService,
        UserManagementWindowService userManagementWindowService,
        ILicenseService licenseService)
    {
        _serviceProvider = serviceProvider;
        Tree = tree;
        _dialogService = dialogService;
        _themeService = themeService;
        _localizationService = localizationService;
        _sessionService = sessionService;
        _metadataService = metadataService;
        _tableDataWindowService = tableDataWindowService;
        _userManagementWindowService = userManagementWindowService;
        _licenseService = licenseService;

        // The license lookup starts without being awaited, so construction is not held up by it
        // and the badge changes later when the task finishes.
        _ = UpdateLicenseBadgeAsync();

        // Tree events are subscribed once here. Tree requests then reach the same handlers that
        // database browser tabs use, through WireBrowserEvents.
        Tree.TableDesignRequested += OnTableDesignRequested;
        Tree.ScriptRequested += OnScriptRequested;
        Tree.ConnectionOpened += OnConnectionOpened;
        Tree.ConnectionClosed += OnConnectionClosed;
        // Goes straight to OpenOrFocusDatabaseBrowser, so a repeated request for the same
        // connection and schema focuses the existing tab instead of opening a second one.
        Tree.DatabaseBrowserRequested += OpenOrFocusDatabaseBrowser;
        Tree.PropertyChanged += OnTreePropertyChanged;

        // When the session's active connection changes, both bars are rebuilt from the new id,
        // which may be null when nothing is active.
        _sessionService.ActiveConnectionChanged += (_, id) =>
        {
            UpdateStatusBar(id);
            UpdateConnectionBar(id);
        };
    }

    public ObjectTreeViewModel Tree { get; }

    /// <summary>
    /// Must be awaited once after construction to fill the tree's root connection nodes. Most
    /// lookups here search those RootNodes, and until they load the names come back missing.
    /// </summary>
    public async Task InitializeAsync()
    {
        await Tree.LoadConnectionsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A new editor takes its connection, name and schema from CreateSqlEditor, so it targets
    /// whatever the tree or session currently points at.
    /// </summary>
    [RelayCommand]
    private void NewQuery()
    {
        var editor = CreateSqlEditor();
        AddDocument(editor);
    }

    [RelayCommand]
    private async Task OpenFileAsync()
    {
        // A cancelled dialog returns null or empty, and the command then ends without opening a
        // tab.
        var path = await _dialogService.ShowOpenFileDialogAsync("Open SQL file", "SQL files (*.sql)|*.sql|All files (*.*)|*.*").ConfigureAwait(true);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // The whole file goes into the editor, and the tab title is the bare file name; for
        // example scripts\report.sql becomes "report.sql".
        var sql = await File.ReadAllTextAsync(path).ConfigureAwait(true);
        var editor = CreateSqlEditor();
        editor.SqlText = sql;
        editor.FilePath = path;
        editor.Title = Path.GetFileName(path);
        AddDocument(editor);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Data editor tabs save their pending row changes through their own command instead of
        // writing a file.
        if (SelectedDocument is DataEditorViewModel dataEditor)
        {
            await dataEditor.SaveChangesCommand.ExecuteAsync(null).ConfigureAwait(true);
            return;
        }

        if (SelectedDocument is not SqlEditorViewModel editor)
        {
            return;
        }

        // An editor that was never saved has no path, so Save falls through to Save As, which
        // prompts for one.
        if (string.IsNullOrEmpty(editor.FilePath))
        {
            await SaveAsAsync().ConfigureAwait(true);
            return;
        }

        await File.WriteAllTextAsync(editor.FilePath!, editor.SqlText).ConfigureAwait(true);
        // IsDirty is cleared only after the write completes. If WriteAllTextAsync throws, the line
        // is never reached and the editor stays dirty.
        editor.IsDirty = false;
    }

    [RelayCommand]
    private async Task SaveAsAsync()
    {
        // Save As works only for SQL editors; for any other tab type, or no tab, it does nothing.
        if (SelectedDocument is not SqlEditorViewModel editor)
        {
            return;
        }

        var path = await _dialogService.ShowSaveFileDialogAsync("Save SQL file", "SQL files (*.sql)|*.sql|All files (*.*)|*.*", "query.sql").ConfigureAwait(true);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        await File.WriteAllTextAsync(path, editor.SqlText).ConfigureAwait(true);
        // After the write the editor takes the new path and file name, so a later Save writes
        // there without prompting again.
        editor.FilePath = path;
        editor.Title = Path.GetFileName(path);
        editor.IsDirty = false;
    }

    [RelayCommand]
    private void CloseTab(DocumentViewModelBase? document)
    {
        // When the command is called without a tab argument, it closes the selected tab instead.
        document ??= SelectedDocument;
        if (document is null)
        {
            return;
        }

        Documents.Remove(document);
    }

    [RelayCommand]
    private async Task RunAsync()
    {
        // Runs the whole editor text, then copies the editor's last row count and duration to the
        // status bar and the log. With N0 under an en-US culture, 1234 rows in 56.7 ms shows as
        // "1,234 row(s)" and "57 ms".
        if (SelectedDocument is SqlEditorViewModel editor)
        {
            await editor.ExecuteAllCommand.ExecuteAsync(null).ConfigureAwait(true);
            UpdateExecutionStatus(editor);
            AppendOutput($"Ran query on '{editor.ConnectionName}': {editor.LastRowCount:N0} row(s) in {editor.LastDuration.TotalMilliseconds:N0} ms.");
        }
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        if (SelectedDocument is SqlEditorViewModel editor)
        {
            await editor.StopCommand.ExecuteAsync(null).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // A browser tab refreshes itself. Otherwise the selected tree node is refreshed, or, when
        // nothing is selected, the whole connection list is reloaded.
        if (SelectedDocument is DatabaseObjectBrowserViewModel browser)
        {
            await browser.RefreshCommand.ExecuteAsync(null).ConfigureAwait(true);
            return;
        }

        var node = Tree.SelectedNode;
        if (node is not null)
        {
            Tree.RefreshNodeCommand.Execute(node);
        }
        else
        {
            await Tree.LoadConnectionsAsync().ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // The selected node, which may be null, is passed as the parameter of the tree's own
        // connect or disconnect command.
        await Tree.ConnectCommand.ExecuteAsync(Tree.SelectedNode).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        await Tree.DisconnectCommand.ExecuteAsync(Tree.SelectedNode).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task OpenConnectionManagerAsync()
    {
        // The connection list is loaded before the window opens, so the dialog shows the saved
        // connections at once.
        var vm = _serviceProvider.GetRequiredService<ConnectionManagerViewModel>();
        await vm.LoadAsync().ConfigureAwait(true);

        // The tree is reloaded first so that a connection just created in the manager has a root
        // node. That node is then found by id and connected, and nothing happens if no node
        // matches.
        async void OnConnectRequested(Guid connectionId)
        {
            await Tree.LoadConnectionsAsync().ConfigureAwait(true);
            var node = Tree.RootNodes.FirstOrDefault(n => n.ConnectionId == connectionId);
            if (node is not null)
            {
                await Tree.ConnectCommand.ExecuteAsync(node).ConfigureAwait(true);
            }
        }

        // The handler stays attached only while the modal dialog is open. The finally block
        // detaches it even when ShowDialog throws.
        vm.ConnectRequested += OnConnectRequested;
        try
        {
            var window = new Views.Dialogs.ConnectionManagerWindow(vm)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            window.ShowDialog();
        }
        finally
        {
            vm.ConnectRequested -= OnConnectRequested;
        }

        // Reloading after the dialog closes makes the tree show connections added, edited or
        // deleted in the manager.
        await Tree.LoadConnectionsAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task NewDatabaseAsync()
    {
        var connectionId = RequireActiveConnection();
        if (connectionId is null) return;

        var dbAdmin = _serviceProvider.GetRequiredService<IDatabaseAdminService>();
        // A cancelled prompt returns null, and a null, empty or whitespace name ends the command
        // before the admin service is called.
        var name = await PromptTextAsync("New Database", "Database name:").ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(name)) return;

        try
        {
            await dbAdmin.CreateDatabaseAsync(new CreateDatabaseRequest { ConnectionId = connectionId.Value, DatabaseName = name }).ConfigureAwait(true);
            // On success the selected node is refreshed so the new database appears. Any failure
            // is shown as an error dialog with the exception's message.
            Tree.RefreshNodeCommand.Execute(Tree.SelectedNode);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("Create database failed", ex.Message).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task NewTableAsync()
    {
        var node = Tree.SelectedNode;
        // The selected node must carry both a connection id and a schema. The patterns bind them
        // to non-null locals for the designer.
        if (node?.ConnectionId is not { } connectionId || node.Schema is not { } schema)
        {
            await _dialogService.ShowInformationAsync("New Table", "Select a database in the object explorer first.").ConfigureAwait(true);
            return;
        }

        var designer = _serviceProvider.GetRequiredService<TableDesignerViewModel>();
        // The designer is fully initialized before it becomes a tab. OnNewTableRequested and
        // OnTableDesignRequested instead add it first and initialize it in the background.
        await designer.InitializeAsync(connectionId, schema).ConfigureAwait(true);
        AddDocument(designer);
    }

    [RelayCommand]
    private void NewView()
    {
        // RequireActiveSchema has already shown its own message when it returns null.
        var scope = RequireActiveSchema();
        if (scope is null) return;

        var vm = _serviceProvider.GetRequiredService<MelmeVel.App.ViewModels.ObjectEditors.ViewEditorViewModel>();
        vm.Initialize(scope.Value.ConnectionId, scope.Value.Schema);

        var window = new Views.Dialogs.ObjectEditors.ViewEditorWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        // The tree is refreshed only when the editor dialog returns true; cancelling or closing it
        // leaves the tree as it was.
        if (window.ShowDialog() == true)
        {
            Tree.RefreshNodeCommand.Execute(Tree.SelectedNode);
        }
    }

    /// <summary>
    /// Shared by the procedure and function commands, with the ObjectType telling the routine
    /// editor which kind to create. Otherwise it follows the same scope check and refresh-on-OK
    /// flow as NewView.
    /// </summary>
    private void NewRoutine(ObjectType routineType)
    {
        var scope = RequireActiveSchema();
        if (scope is null) return;

        var vm = _serviceProvider.GetRequiredService<MelmeVel.App.ViewModels.ObjectEditors.RoutineEditorViewModel>();
        vm.Initialize(scope.Value.ConnectionId, scope.Value.Schema, routineType);

        var window = new Views.Dialogs.ObjectEditors.RoutineEditorWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (window.ShowDialog() == true)
        {
            Tree.RefreshNodeCommand.Execute(Tree.SelectedNode);
        }
    }

    [RelayCommand]
    private void NewProcedure() => NewRoutine(ObjectType.Procedure);

    [RelayCommand]
    private void NewFunction() => NewRoutine(ObjectType.Function);

    [RelayCommand]
    private async Task NewTriggerAsync()
    {
        var node = Tree.SelectedNode;
        // A trigger needs a table, so the selected node must be of kind Table and carry a
        // connection, a schema and an object name. A database node alone is rejected.
        if (node?.Kind != TreeNodeKind.Table || node.ConnectionId is not { } connectionId || node.Schema is not { } schema || node.ObjectName is not { } table)
        {
            await _dialogService.ShowInformationAsync("New Trigger", "Select a table in the object explorer first.").ConfigureAwait(true);
            return;
        }

        var vm = _serviceProvider.GetRequiredService<MelmeVel.App.ViewModels.ObjectEditors.TriggerEditorViewModel>();
        vm.Initialize(connectionId, schema, table);

        var window = new Views.Dialogs.ObjectEditors.TriggerEditorWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (window.ShowDialog() == true)
        {
            Tree.RefreshNodeCommand.Execute(Tree.SelectedNode);
        }
    }

    [RelayCommand]
    private void NewEvent()
    {
        var scope = RequireActiveSchema();
        if (scope is null) return;

        var vm = _serviceProvider.GetRequiredService<MelmeVel.App.ViewModels.ObjectEditors.EventEditorViewModel>();
        vm.Initialize(scope.Value.ConnectionId, scope.Value.Schema);

        var window = new Views.Dialogs.ObjectEditors.EventEditorWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (window.ShowDialog() == true)
        {
            Tree.RefreshNodeCommand.Execute(Tree.SelectedNode);
        }
    }

    /// <summary>
    /// The window service gets the connection's tree name as its label, or null when no root node
    /// matches. The Task return only satisfies the async command shape, since the work is
    /// synchronous.
    /// </summary>
    [RelayCommand]
    private Task OpenUserManagementAsync()
    {
        if (RequireActiveConnection() is not { } connectionId) return Task.CompletedTask;

        var rootNode = Tree.RootNodes.FirstOrDefault(n => n.ConnectionId == connectionId);
        var label = rootNode?.Name;

        _userManagementWindowService.Open(connectionId, label);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task OpenBackupAsync()
    {
        if (RequireActiveConnection() is not { } connectionId) return;

        var vm = _serviceProvider.GetRequiredService<BackupViewModel>();
        // The selected node's schema is passed along and may be null, for example when a
        // connection root rather than a database is selected.
        await vm.InitializeAsync(connectionId, Tree.SelectedNode?.Schema).ConfigureAwait(true);
        var window = new Views.Dialogs.BackupWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    [RelayCommand]
    private void OpenRestore()
    {
        if (RequireActiveConnection() is not { } connectionId) return;

        var vm = _serviceProvider.GetRequiredService<RestoreViewModel>();
        vm.Initialize(connectionId);
        var window = new Views.Dialogs.RestoreWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    [RelayCommand]
    private void OpenSchemaCompare()
    {
        // Schema compare needs no active connection and always opens, even with nothing selected.
        var vm = _serviceProvider.GetRequiredService<SchemaCompareViewModel>();
        var window = new Views.Dialogs.SchemaCompareWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Unlike the other tools, the monitor opens modeless with Show, so it stays open while the
    /// main window is used. Its label falls back to "Server" when no root node matches.
    /// </summary>
    [RelayCommand]
    private async Task OpenServerMonitorAsync()
    {
        if (RequireActiveConnection() is not { } connectionId) return;

        var vm = _serviceProvider.GetRequiredService<ServerMonitorViewModel>();
        var rootNode = Tree.RootNodes.FirstOrDefault(n => n.ConnectionId == connectionId);
        var label = rootNode?.Name ?? "Server";

        var window = new Views.Dialogs.ServerMonitorWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        await vm.InitializeAsync(connectionId, label).ConfigureAwait(true);
        window.Show();
    }

    [RelayCommand]
    private void OpenGlobalSearch()
    {
        var vm = _serviceProvider.GetRequiredService<GlobalSearchViewModel>();
        // The search is pre-filled only from a selected node that has a connection. Unlike the
        // query builder, it does not fall back to the session's active connection.
        if (Tree.SelectedNode?.ConnectionId is { } id)
        {
            vm.ConnectionId = id;
            vm.Schema = Tree.SelectedNode.Schema;
        }

        var window = new Views.Dialogs.GlobalSearchWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    [RelayCommand]
    private async Task OpenQueryBuilderAsync()
    {
        // Tables are loaded only when a connection resolves; otherwise the builder opens with
        // nothing loaded.
        var connectionId = Tree.SelectedNode?.ConnectionId ?? _sessionService.ActiveConnectionId;
        var vm = _serviceProvider.GetRequiredService<QueryBuilderViewModel>();
        if (connectionId is { } id)
        {
            vm.ConnectionId = id;
            vm.Schema = Tree.SelectedNode?.Schema;
            await vm.LoadTablesAsync().ConfigureAwait(true);
        }

        var window = new Views.Dialogs.QueryBuilderWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        // Generated SQL opens in a new editor tab only when the dialog returns true and the SQL is
        // not blank.
        if (window.ShowDialog() == true && !string.IsNullOrWhiteSpace(vm.GeneratedSql))
        {
            var editor = CreateSqlEditor();
            editor.SqlText = vm.GeneratedSql;
            editor.Title = "Query Builder Result";
            AddDocument(editor);
        }
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        var vm = _serviceProvider.GetRequiredService<SettingsViewModel>();
        await vm.LoadAsync().ConfigureAwait(true);

        var window = new Views.Dialogs.SettingsWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        // When the dialog is cancelled or closed, the current theme and language stay as they are.
        if (window.ShowDialog() == true)
        {
            // Apply theme and language after save
            _themeService.ApplyTheme(vm.Theme);
            _localizationService.SetLanguage(vm.Language);
        }
    }

    /// <summary>
    /// Maps the license type to badge and tooltip text, and any type not listed falls to the
    /// default arm. For a trial, the badge shows DaysRemaining, or 14 when it is null, so 3 days
    /// shows "(3G)". On any exception only the badge text is reset; the tooltip keeps its earlier
    /// value.
    /// </summary>
    private async Task UpdateLicenseBadgeAsync()
    {
        try
        {
            var info = await _licenseService.GetCurrentLicenseAsync();
            LicenseBadgeText = info.Type switch
            {
                LicenseType.Enterprise => "ENTERPRISE",
                LicenseType.Professional => "PRO",
                LicenseType.Trial => $"DENEME ({info.DaysRemaining ?? 14}G)",
                _ => "ÜCRETSİZ"
            };

            LicenseBadgeTooltip = info.Type switch
            {
                LicenseType.Enterprise => "Kurumsal Lisans: " + info.LicenseeName,
                LicenseType.Professional => "Profesyonel Lisans: " + info.LicenseeName,
                LicenseType.Trial => $"14 Günlük Deneme Sürümü: {info.DaysRemaining} gün kaldı",
                _ => "Ücretsiz Sürüm - Lisansı Etkinleştirmek İçin Tıklayın"
            };
        }
        catch
        {
            LicenseBadgeText = "PRO";
        }
    }

    [RelayCommand]
    private async Task OpenLicenseAsync()
    {
        // The license view model is built directly with this class's license service rather than
        // resolved from the provider. After the dialog closes, the badge is recomputed so a change
        // made in it shows at once.
        var vm = new LicenseViewModel(_licenseService);
        var window = new Views.Dialogs.LicenseWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        window.ShowDialog();
        await UpdateLicenseBadgeAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private void OpenAbout()
    {
        var window = new Views.Dialogs.AboutWindow
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    /// <summary>
    /// These toggles flip the panel visibility flags that the view binds to.
    /// </summary>
    [RelayCommand]
    private void ToggleObjectExplorer() => IsObjectExplorerVisible = !IsObjectExplorerVisible;

    [RelayCommand]
    private void ToggleProperties() => IsPropertiesVisible = !IsPropertiesVisible;

    [RelayCommand]
    private void ToggleOutput() => IsOutputVisible = !IsOutputVisible;

    /// <summary>
    /// The theme is applied before it is saved, so the window changes even if saving fails.
    /// ConfigureAwait(false) is possible because nothing after the await touches the UI.
    /// </summary>
    [RelayCommand]
    private async Task SetLightTheme()
    {
        _themeService.ApplyTheme(MelmeVel.Core.Enums.ThemeMode.Light);
        await PersistThemeAsync(MelmeVel.Core.Enums.ThemeMode.Light).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task SetDarkTheme()
    {
        _themeService.ApplyTheme(MelmeVel.Core.Enums.ThemeMode.Dark);
        await PersistThemeAsync(MelmeVel.Core.Enums.ThemeMode.Dark).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ToggleTheme()
    {
        // Reads the effective dark state rather than a stored mode, and always applies and stores
        // an explicit Light or Dark.
        var next = _themeService.IsEffectivelyDark
            ? MelmeVel.Core.Enums.ThemeMode.Light
            : MelmeVel.Core.Enums.ThemeMode.Dark;
        _themeService.ApplyTheme(next);
        await PersistThemeAsync(next).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task SetEnglish()
    {
        _localizationService.SetLanguage(MelmeVel.Core.Enums.AppLanguage.English);
        await PersistLanguageAsync(MelmeVel.Core.Enums.AppLanguage.English).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task SetTurkish()
    {
        _localizationService.SetLanguage(MelmeVel.Core.Enums.AppLanguage.Turkish);
        await PersistLanguageAsync(MelmeVel.Core.Enums.AppLanguage.Turkish).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes to settings only when the stored language differs, so choosing the current language
    /// again causes no save. With no settings service registered, nothing is persisted.
    /// </summary>
    private async Task PersistLanguageAsync(MelmeVel.Core.Enums.AppLanguage lang)
    {
        try
        {
            var settingsService = _serviceProvider.GetService<MelmeVel.Application.Interfaces.ISettingsService>();
            if (settingsService is not null)
            {
                var settings = await settingsService.GetSettingsAsync().ConfigureAwait(false);
                if (settings.Language != lang)
                {
                    settings.Language = lang;
                    await settingsService.SaveSettingsAsync(settings).ConfigureAwait(false);
                }
            }
        }
        catch
        {
            // Best-effort only; switching language must work even if persistence fails.
        }
    }

    /// <summary>
    /// Same read-compare-write flow as PersistLanguageAsync, applied to the theme. Any exception is
    /// swallowed, so a failed save never undoes the theme that was already applied.
    /// </summary>
    private async Task PersistThemeAsync(MelmeVel.Core.Enums.ThemeMode mode)
    {
        try
        {
            var settingsService = _serviceProvider.GetService<MelmeVel.Application.Interfaces.ISettingsService>();
            if (settingsService is not null)
            {
                var settings = await settingsService.GetSettingsAsync().ConfigureAwait(false);
                if (settings.Theme != mode)
                {
                    settings.Theme = mode;
                    await settingsService.SaveSettingsAsync(settings).ConfigureAwait(false);
                }
            }
        }
        catch
        {
            // Tema kalıcılaştırılamasa bile uygulama çalışmalı.
        }
    }

    [RelayCommand]
    private void Exit()
    {
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// The connection comes from the selected node, else from the session's active connection, and
    /// the name is looked up among the root nodes, empty when none matches. Schema comes only from
    /// the selected node, so with the session fallback it stays null. With no connection at all,
    /// the editor's connection fields are left unset.
    /// </summary>
    private SqlEditorViewModel CreateSqlEditor()
    {
        var editor = _serviceProvider.GetRequiredService<SqlEditorViewModel>();
        var connectionId = Tree.SelectedNode?.ConnectionId ?? _sessionService.ActiveConnectionId;
        if (connectionId is { } id)
        {
            editor.ConnectionId = id;
            editor.ConnectionName = Tree.RootNodes.FirstOrDefault(n => n.ConnectionId == id)?.Name ?? string.Empty;
            editor.Schema = Tree.SelectedNode?.Schema;
        }

        return editor;
    }

    private void AddDocument(DocumentViewModelBase document)
    {
        // Browsers are wired before they are added, so their open, design, script and new-table
        // requests go to the same handlers as tree requests.
        if (document is DatabaseObjectBrowserViewModel browser)
        {
            WireBrowserEvents(browser);
        }

        // Each tab removes itself when it raises CloseRequested. The handler uses the sender, so
        // one lambda shape serves every document type.
        document.CloseRequested += (sender, _) =>
        {
            if (sender is DocumentViewModelBase doc)
            {
                Documents.Remove(doc);
            }
        };

        Documents.Add(document);
        SelectedDocument = document;
    }

    private void WireBrowserEvents(DatabaseObjectBrowserViewModel browser)
    {
        browser.TableOpenRequested += OnTableDataRequested;
        browser.TableDesignRequested += OnTableDesignRequested;
        browser.ScriptOpenRequested += OnScriptRequested;
        browser.NewTableRequested += OnNewTableRequested;
    }

    private void OpenOrFocusDatabaseBrowser(Guid connectionId, string schema)
    {
        // Browsers are matched on both connection id and schema, giving one browser tab per
        // database. Selecting the same database twice focuses the first tab.
        var existing = Documents.OfType<DatabaseObjectBrowserViewModel>()
            .FirstOrDefault(d => d.ConnectionId == connectionId && d.Schema == schema);

        if (existing is not null)
        {
            SelectedDocument = existing;
            return;
        }

        var browser = _serviceProvider.GetRequiredService<DatabaseObjectBrowserViewModel>();
        AddDocument(browser);
        // The tab is added and selected before loading starts. The InitializeAsync task is not
        // awaited, so the tab shows before its contents arrive.
        browser.InitializeAsync(connectionId, schema);
    }

    /// <summary>
    /// Only a change of SelectedNode to a Database node that has a connection and a schema opens or
    /// focuses a browser. Other properties and node kinds are ignored.
    /// </summary>
    private void OnTreePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ObjectTreeViewModel.SelectedNode))
        {
            return;
        }

        if (Tree.SelectedNode?.Kind == TreeNodeKind.Database &&
            Tree.SelectedNode.ConnectionId is { } connectionId &&
            Tree.SelectedNode.Schema is { } schema)
        {
            OpenOrFocusDatabaseBrowser(connectionId, schema);
        }
    }

    /// <summary>
    /// The designer becomes a tab at once and initializes in the background, without a table name,
    /// which opens it for a new table.
    /// </summary>
    private void OnNewTableRequested(Guid connectionId, string schema)
    {
        var designer = _serviceProvider.GetRequiredService<TableDesignerViewModel>();
        AddDocument(designer);
        _ = designer.InitializeAsync(connectionId, schema);
    }

    /// <summary>
    /// Table data opens in a separate window managed by the window service, not as a tab.
    /// </summary>
    private void OnTableDataRequested(Guid connectionId, string schema, string tableName)
    {
        _tableDataWindowService.OpenTable(connectionId, schema, tableName);
    }

    /// <summary>
    /// Same add-then-initialize order as OnNewTableRequested, but the table name is passed so the
    /// designer loads that existing table.
    /// </summary>
    private void OnTableDesignRequested(Guid connectionId, string schema, string tableName)
    {
        var designer = _serviceProvider.GetRequiredService<TableDesignerViewModel>();
        AddDocument(designer);
        _ = designer.InitializeAsync(connectionId, schema, tableName);
    }

    /// <summary>
    /// As an async void event handler, it catches every failure and shows it as an error dialog, so
    /// no exception escapes to the caller.
    /// </summary>
    private async void OnScriptRequested(Guid connectionId, string schema, string objectName, ObjectType objectType)
    {
        try
        {
            var sql = await _metadataService.GetCreateStatementAsync(connectionId, schema, objectName, objectType).ConfigureAwait(true);
            var editor = CreateSqlEditor();
            // The scripted object's own connection and schema replace whatever CreateSqlEditor
            // chose from the tree. The title becomes the object name plus ".sql", for example
            // "Customers.sql".
            editor.ConnectionId = connectionId;
            editor.ConnectionName = Tree.RootNodes.FirstOrDefault(n => n.ConnectionId == connectionId)?.Name ?? string.Empty;
            editor.Schema = schema;
            editor.SqlText = sql;
            editor.Title = objectName + AppConstants.SqlFileExtension;
            AddDocument(editor);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("Failed to load script", ex.Message).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// An opened connection becomes the session's active one, and both bars are updated. The log
    /// line falls back to the id's Guid text when no root node matches.
    /// </summary>
    private void OnConnectionOpened(Guid connectionId, Core.Models.ServerInfo serverInfo)
    {
        _sessionService.SetActiveConnection(connectionId);
        UpdateStatusBar(connectionId);
        UpdateConnectionBar(connectionId);
        var name = Tree.RootNodes.FirstOrDefault(n => n.ConnectionId == connectionId)?.Name ?? connectionId.ToString();
        AppendOutput($"Connected to '{name}' ({serverInfo.ServerType} {serverInfo.VersionString}).");
    }

    /// <summary>
    /// Closes the user management window for that connection. The active connection is cleared only
    /// when it was the closed one, so closing a background connection keeps the current one, and
    /// the bars then show whatever is active.
    /// </summary>
    private void OnConnectionClosed(Guid connectionId)
    {
        _userManagementWindowService.Close(connectionId);
        if (_sessionService.ActiveConnectionId == connectionId)
        {
            _sessionService.SetActiveConnection(null);
        }

        UpdateStatusBar(_sessionService.ActiveConnectionId);
        UpdateConnectionBar(_sessionService.ActiveConnectionId);
        AppendOutput("Connection closed.");
    }

    /// <summary>
    /// Builds "Name — ServerType Version". With no matching root node only the version remains, and
    /// with no server info the version part is empty, for example "Name — ".
    /// </summary>
    private void UpdateConnectionBar(Guid? connectionId)
    {
        IsServerConnected = connectionId is not null;
        if (connectionId is not { } id)
        {
            ActiveConnectionBarText = null;
            return;
        }

        var node = Tree.RootNodes.FirstOrDefault(n => n.ConnectionId == id);
        var info = _sessionService.GetServerInfo(id);
        var version = info is null ? string.Empty : $"{info.ServerType} {info.VersionString}";
        ActiveConnectionBarText = node is null ? version : $"{node.Name} — {version}";
    }

    /// <summary>
    /// Each entry gets a local time prefix and a newline, for example "[14:05:09] Connection
    /// closed.".
    /// </summary>
    private void AppendOutput(string message)
    {
        OutputLog += $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
    }

    /// <summary>
    /// With an id, the text reads "Connected: Name", or just "Connected" when no root node matches.
    /// The version stays null when the session has no server info for that id.
    /// </summary>
    private void UpdateStatusBar(Guid? connectionId)
    {
        if (connectionId is not { } id)
        {
            StatusConnectionText = "Not connected";
            StatusServerVersion = null;
            return;
        }

        var info = _sessionService.GetServerInfo(id);
        var node = Tree.RootNodes.FirstOrDefault(n => n.ConnectionId == id);
        StatusConnectionText = node is null ? "Connected" : $"Connected: {node.Name}";
        StatusServerVersion = info is null ? null : $"{info.ServerType} {info.VersionString}";
    }

    private void UpdateExecutionStatus(SqlEditorViewModel editor)
    {
        StatusRowCount = $"{editor.LastRowCount:N0} row(s)";
        StatusDuration = $"{editor.LastDuration.TotalMilliseconds:N0} ms";
    }

    /// <summary>
    /// The selected node wins over the session's active connection. When neither gives an id, an
    /// information dialog is started without being awaited and null is returned, and callers then
    /// stop.
    /// </summary>
    private Guid? RequireActiveConnection()
    {
        var connectionId = Tree.SelectedNode?.ConnectionId ?? _sessionService.ActiveConnectionId;
        if (connectionId is null)
        {
            _ = _dialogService.ShowInformationAsync("Not connected", "Connect to a server first.");
        }

        return connectionId;
    }

    /// <summary>
    /// Needs a selected node that has both a connection and a schema, and does not fall back to the
    /// session, because the schema comes only from the tree.
    /// </summary>
    private (Guid ConnectionId, string Schema)? RequireActiveSchema()
    {
        if (Tree.SelectedNode?.ConnectionId is { } connectionId && Tree.SelectedNode.Schema is { } schema)
        {
            return (connectionId, schema);
        }

        _ = _dialogService.ShowInformationAsync("No database selected", "Select a database in the object explorer first.");
        return null;
    }

    /// <summary>
    /// The modal dialog runs synchronously, and its result is wrapped in an already completed task.
    /// The result is null when the dialog returns anything but true.
    /// </summary>
    private Task<string?> PromptTextAsync(string title, string label)
    {
        var dialog = new Views.Dialogs.TextPromptDialog(title, label, string.Empty)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        return Task.FromResult(dialog.ShowDialog() == true ? dialog.ResponseText : null);
    }
}
