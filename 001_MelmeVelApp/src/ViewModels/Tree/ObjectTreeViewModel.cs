/*
 * Builds and drives a lazily loaded explorer tree: saved connection profiles at the root,
 * databases under each connection, a fixed set of object-kind folders under each database, and
 * object names under each folder. Each level registers the next level's loader with
 * SetChildLoader, so LoadDatabasesAsync, LoadFoldersAsync and LoadObjectsAsync chain into one
 * another as the node asks for its children. Commands open, close, edit, copy and delete
 * connections, keeping the session service's open-connection registry in step with each connection
 * node's IsConnected flag. Activation and the design command open nothing themselves; they raise
 * events carrying the connection id, schema and object name for the workspace to handle.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.App.Views.Dialogs;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels.Tree;

/// <summary>The database object explorer tree + its command surface.</summary>
public sealed partial class ObjectTreeViewModel : ObservableObject
{
    private readonly IConnectionService _connectionService;
    private readonly IMetadataService _metadataService;
    private readonly ISessionService _sessionService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Used only to resolve ConnectionEditorViewModel when an editor window is opened.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// The source generator turns this into a SelectedNode property with change notification;
    /// ActivateNodeAsync sets it for database nodes.
    /// </summary>
    [ObservableProperty] private TreeNodeViewModel? _selectedNode;

    /// <summary>
    /// One node per saved profile, rebuilt from scratch by LoadConnectionsAsync, so a node
    /// reference held across a reload can be stale.
    /// </summary>
    public ObservableCollection<TreeNodeViewModel> RootNodes { get; } = new();

    public ObjectTreeViewModel(
        IConnectionService connectionService, IMetadataService metadataService,
        ISessionService sessionService, IDialogService dialogService, IServiceProvider serviceProvider)
    {
        _connectionService = connectionService;
        _metadataService = metadataService;
        _sessionService = sessionService;
        _dialogService = dialogService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>Fired when the user asks to browse a database — the workspace opens its Database Browser tab.</summary>
    public event Action<Guid, string>? DatabaseBrowserRequested;

    /// <summary>Fired when the user asks to design a table — connectionId, schema, tableName.</summary>
    public event Action<Guid, string, string>? TableDesignRequested;

    /// <summary>Fired when the user asks to open/run an object definition — connectionId, schema, objectName, type.</summary>
    public event Action<Guid, string, string, ObjectType>? ScriptRequested;

    /// <summary>Fired when a connection has been opened — connectionId + server info.</summary>
    public event Action<Guid, ServerInfo>? ConnectionOpened;

    /// <summary>Fired when a connection has been closed.</summary>
    public event Action<Guid>? ConnectionClosed;

    [RelayCommand]
    public async Task LoadConnectionsAsync()
    {
        // ConfigureAwait(true) keeps the continuation on the captured context, so RootNodes, which
        // the view binds to, is changed on the UI thread; every await in this class does the same.
        var profiles = await _connectionService.GetAllConnectionsAsync().ConfigureAwait(true);
        RootNodes.Clear();
        // Profiles sort by SortOrder, with the name breaking ties: SortOrder 0 "B" and 0 "A" list
        // as A, B, ahead of any SortOrder 1.
        foreach (var profile in profiles.OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
        {
            RootNodes.Add(CreateConnectionNode(profile));
        }
    }

    private TreeNodeViewModel CreateConnectionNode(ConnectionProfile profile)
    {
        var node = new TreeNodeViewModel(profile.Name, TreeNodeKind.Connection)
        {
            ConnectionId = profile.Id,
            ConnectionProfile = profile,
            Detail = $"{profile.Host}:{profile.Port}"
        };
        // A connection node's children are its databases, fetched only when the node requests
        // them.
        node.SetChildLoader(LoadDatabasesAsync);
        // A connection still open in the session (a reload after the Connection Manager connected
        // it) shows connected, with its databases.
        if (_sessionService.GetServerInfo(profile.Id) is { } info)
        {
            node.IsConnected = true;
            node.Detail = $"{info.ServerType} {info.VersionString}";
            node.IsExpanded = true;
        }
        return node;
    }

    [RelayCommand]
    public async Task ConnectAsync(TreeNodeViewModel? node)
    {
        // A null node, or one without a connection id such as a folder placeholder, is ignored.
        if (node?.ConnectionId is not { } connectionId) return;
        try
        {
            var info = await _connectionService.OpenConnectionAsync(connectionId).ConfigureAwait(true);
            // Registered before the node is touched, so the database loader finds the id in
            // OpenConnectionIds and does not open the connection a second time.
            _sessionService.RegisterOpenConnection(connectionId, info);
            // The tree may have been reloaded while the connection opened (the Connection Manager
            // closing); the node it holds now for this connection is the one to update.
            node = RootNodes.FirstOrDefault(n => n.ConnectionId == connectionId) ?? node;
            node.IsConnected = true;
            node.Detail = $"{info.ServerType} {info.VersionString}";
            // Drops whatever children were loaded before, for example an error placeholder from a
            // failed attempt, so the databases are fetched again on the new connection.
            node.InvalidateChildren();
            node.IsExpanded = true;
            ConnectionOpened?.Invoke(connectionId, info);
        }
        catch (Exception ex)
        {
            // Nothing is registered and the node stays unconnected when the open fails, so the
            // user can retry.
            await _dialogService.ShowErrorAsync("Connection failed", ex.Message).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    public async Task DisconnectAsync(TreeNodeViewModel? node)
    {
        if (node?.ConnectionId is not { } connectionId) return;
        try
        {
            // A failure here only reports the error; the cleanup below runs either way.
            await _connectionService.CloseConnectionAsync(connectionId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("Disconnect failed", ex.Message).ConfigureAwait(true);
        }
        finally
        {
            // Runs even if closing threw, so the tree never shows a connection as open after the
            // session has dropped it.
            _sessionService.UnregisterConnection(connectionId);
            node.IsConnected = false;
            // Puts back the same host:port detail CreateConnectionNode shows for an unopened
            // connection.
            node.Detail = $"{node.ConnectionProfile?.Host}:{node.ConnectionProfile?.Port}";
            // Collapsed first, so invalidating does not load the databases, and reopen, at once.
            node.IsExpanded = false;
            node.InvalidateChildren();
            ConnectionClosed?.Invoke(connectionId);
        }
    }

    [RelayCommand]
    public async Task NewConnectionAsync()
    {
        // Throws when the container has no ConnectionEditorViewModel, rather than opening an empty
        // editor.
        var vm = _serviceProvider.GetService(typeof(ConnectionEditorViewModel)) as ConnectionEditorViewModel
                 ?? throw new InvalidOperationException("ConnectionEditorViewModel not registered.");
        vm.Initialize(null);
        var win = new ConnectionEditorWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
        // ShowDialog returns a nullable bool; only true reloads the tree, while cancel or close
        // leaves it untouched.
        if (win.ShowDialog() == true)
        {
            // The reload rebuilds every node, but connections still open in the session come back
            // connected and expanded through CreateConnectionNode.
            await LoadConnectionsAsync().ConfigureAwait(true);
        }
    }

    [RelayCommand]
    public async Task EditConnectionAsync(TreeNodeViewModel? node)
    {
        if (node?.ConnectionProfile is null) return;
        var vm = _serviceProvider.GetService(typeof(ConnectionEditorViewModel)) as ConnectionEditorViewModel
                 ?? throw new InvalidOperationException("ConnectionEditorViewModel not registered.");
        vm.Initialize(node.ConnectionProfile);
        var win = new ConnectionEditorWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
        if (win.ShowDialog() == true)
        {
            await LoadConnectionsAsync().ConfigureAwait(true);
        }
    }

    [RelayCommand]
    public async Task DuplicateConnectionAsync(TreeNodeViewModel? node)
    {
        if (node?.ConnectionProfile is null) return;
        // Clone copies the settings only; the id and name are set just below.
        var copy = Clone(node.ConnectionProfile);
        // A fresh id makes the save store a second profile instead of overwriting the source, e.g.
        // "Prod" is saved alongside as "Prod (Copy)".
        copy.Id = Guid.NewGuid();
        copy.Name = node.ConnectionProfile.Name + " (Copy)";
        await _connectionService.SaveConnectionAsync(copy).ConfigureAwait(true);
        await LoadConnectionsAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task DeleteConnectionAsync(TreeNodeViewModel? node)
    {
        // Both the id and the profile are needed: the id to delete, the name for the confirmation
        // text.
        if (node?.ConnectionId is not { } connectionId || node.ConnectionProfile is null) return;
        var confirmed = await _dialogService.ConfirmAsync(
            "Delete connection",
            $"Delete the saved connection '{node.ConnectionProfile.Name}'? This cannot be undone.").ConfigureAwait(true);
        if (!confirmed) return;
        // An open connection is closed first, as Disconnect does, so the session and the workspace
        // let go of it.
        if (node.IsConnected) await DisconnectAsync(node).ConfigureAwait(true);
        await _connectionService.DeleteConnectionAsync(connectionId).ConfigureAwait(true);
        // Only this node leaves the tree; the remaining nodes are kept without a reload.
        RootNodes.Remove(node);
    }

    [RelayCommand]
    public void RefreshNode(TreeNodeViewModel? node)
    {
        if (node is null) return;
        if (node.ConnectionId is { } connectionId)
        {
            // The cache is dropped for the whole connection, so other folders of the same
            // connection also fetch fresh metadata when next loaded.
            _metadataService.InvalidateCache(connectionId);
        }

        // Invalidating and then expanding makes the node load its children again.
        node.InvalidateChildren();
        node.IsExpanded = true;
    }

    [RelayCommand]
    public void DesignTable(TreeNodeViewModel? node)
    {
        if (node?.ConnectionId is not { } connectionId) return;
        // Only table nodes carrying both a schema and a name raise the event; anything else is
        // ignored.
        if (node.Kind == TreeNodeKind.Table && node.Schema is not null && node.ObjectName is not null)
        {
            TableDesignRequested?.Invoke(connectionId, node.Schema, node.ObjectName);
        }
    }

    /// <summary>
    /// Handles activating a node by its kind; kinds not listed below, such as tables, folders and
    /// placeholders, do nothing here.
    /// </summary>
    public async Task ActivateNodeAsync(TreeNodeViewModel? node)
    {
        if (node is null) return;
        switch (node.Kind)
        {
            case TreeNodeKind.Connection:
                if (node.ConnectionId is not null)
                {
                    // The first activation of an unopened connection connects it; once connected,
                    // each activation toggles expansion.
                    if (!node.IsConnected) await ConnectAsync(node).ConfigureAwait(true);
                    else node.IsExpanded = !node.IsExpanded;
                }
                break;

            case TreeNodeKind.Database:
                // On a database node the Schema property holds the database name, as
                // LoadDatabasesAsync sets it.
                if (node.ConnectionId is { } connectionId && node.Schema is { } schema)
                {
                    // The parent connection may have been closed since this database node was
                    // loaded, so it is reopened through its root node first.
                    var connectionNode = RootNodes.FirstOrDefault(n => n.ConnectionId == connectionId);
                    if (connectionNode is not null && !connectionNode.IsConnected)
                    {
                        await ConnectAsync(connectionNode).ConfigureAwait(true);
                    }
                    SelectedNode = node;
                    DatabaseBrowserRequested?.Invoke(connectionId, schema);
                }
                break;

            case TreeNodeKind.View:
            case TreeNodeKind.Procedure:
            case TreeNodeKind.Function:
            case TreeNodeKind.Trigger:
            case TreeNodeKind.Event:
                if (node.ConnectionId is { } connId && node.Schema is not null && node.ObjectName is not null)
                {
                    // The default arm only makes the switch exhaustive; the case labels above keep
                    // it from being reached.
                    var objectType = node.Kind switch
                    {
                        TreeNodeKind.View => ObjectType.View,
                        TreeNodeKind.Procedure => ObjectType.Procedure,
                        TreeNodeKind.Function => ObjectType.Function,
                        TreeNodeKind.Trigger => ObjectType.Trigger,
                        TreeNodeKind.Event => ObjectType.Event,
                        _ => ObjectType.Table
                    };
                    ScriptRequested?.Invoke(connId, node.Schema, node.ObjectName, objectType);
                }
                break;
        }
    }

    /// <summary>Loader for a connection node's children — its databases.</summary>
    private async Task LoadDatabasesAsync(TreeNodeViewModel connectionNode)
    {
        // Cleared first so a repeated load replaces the list instead of appending to it.
        connectionNode.Children.Clear();
        if (connectionNode.ConnectionId is not { } connectionId) return;
        try
        {
            // Expanding a connection that is not open yet opens and registers it here, updating
            // the node as ConnectAsync does but without invalidating children.
            if (!_sessionService.OpenConnectionIds.Contains(connectionId))
            {
                var info = await _connectionService.OpenConnectionAsync(connectionId).ConfigureAwait(true);
                _sessionService.RegisterOpenConnection(connectionId, info);
                connectionNode.IsConnected = true;
                connectionNode.Detail = $"{info.ServerType} {info.VersionString}";
                ConnectionOpened?.Invoke(connectionId, info);
            }

            var databases = await _metadataService.GetDatabasesAsync(connectionId).ConfigureAwait(true);
            foreach (var db in databases.OrderBy(d => d.Name))
            {
                var dbNode = new TreeNodeViewModel(db.Name, TreeNodeKind.Database)
                {
                    ConnectionId = connectionId,
                    Schema = db.Name,
                    Detail = db.TableCount is { } t ? $"{t} tablo" : null
                };
                dbNode.SetChildLoader(LoadFoldersAsync);
                connectionNode.Children.Add(dbNode);
            }
        }
        catch (Exception ex)
        {
            // A failure shows as one placeholder child carrying the message rather than
            // propagating out of the loader.
            connectionNode.Children.Add(new TreeNodeViewModel("Error: " + ex.Message, TreeNodeKind.Placeholder));
        }
    }

    /// <summary>Loader for a database node's children — a folder for each kind of object.</summary>
    private Task LoadFoldersAsync(TreeNodeViewModel databaseNode)
    {
        // Runs without touching the server: the six folders come from ObjectFolders, and each
        // queries metadata only when its own children load.
        databaseNode.Children.Clear();
        foreach (var (name, kind) in ObjectFolders)
        {
            var folder = new TreeNodeViewModel(name, TreeNodeKind.Folder)
            {
                ConnectionId = databaseNode.ConnectionId,
                Schema = databaseNode.Schema
            };
            // The loop variable is fresh on each iteration, so each folder's lambda keeps its own
            // kind.
            folder.SetChildLoader(node => LoadObjectsAsync(node, kind));
            databaseNode.Children.Add(folder);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The order of entries is the order the folders appear under a database.
    /// </summary>
    private static readonly (string Name, TreeNodeKind Kind)[] ObjectFolders =
    [
        ("Tables", TreeNodeKind.Table), ("Views", TreeNodeKind.View), ("Procedures", TreeNodeKind.Procedure),
        ("Functions", TreeNodeKind.Function), ("Triggers", TreeNodeKind.Trigger), ("Events", TreeNodeKind.Event)
    ];

    /// <summary>Loader for a folder's children — the database's objects of one kind.</summary>
    private async Task LoadObjectsAsync(TreeNodeViewModel folder, TreeNodeKind kind)
    {
        folder.Children.Clear();
        if (folder.ConnectionId is not { } connectionId || folder.Schema is not { } schema) return;
        try
        {
            // Only the query for the folder's kind runs; procedures and functions share
            // GetRoutinesAsync and are split by RoutineType.
            var names = kind switch
            {
                TreeNodeKind.Table => (await _metadataService.GetTablesAsync(connectionId, schema).ConfigureAwait(true)).Select(t => t.Name),
                TreeNodeKind.View => (await _metadataService.GetViewsAsync(connectionId, schema).ConfigureAwait(true)).Select(v => v.Name),
                TreeNodeKind.Trigger => (await _metadataService.GetTriggersAsync(connectionId, schema).ConfigureAwait(true)).Select(t => t.Name),
                TreeNodeKind.Event => (await _metadataService.GetEventsAsync(connectionId, schema).ConfigureAwait(true)).Select(e => e.Name),
                _ => (await _metadataService.GetRoutinesAsync(connectionId, schema).ConfigureAwait(true))
                    .Where(r => r.RoutineType == (kind == TreeNodeKind.Procedure ? ObjectType.Procedure : ObjectType.Function))
                    .Select(r => r.Name)
            };
            // Names sort with the default string comparer, so the list is alphabetical regardless
            // of the order the server returned.
            foreach (var name in names.Order())
            {
                folder.Children.Add(new TreeNodeViewModel(name, kind) { ConnectionId = connectionId, Schema = schema, ObjectName = name });
            }
        }
        catch (Exception ex)
        {
            folder.Children.Add(new TreeNodeViewModel("Error: " + ex.Message, TreeNodeKind.Placeholder));
        }
    }

    /// <summary>
    /// Copies the listed settings into a new profile; Id and SortOrder are not among them, so the
    /// caller must assign an id before saving.
    /// </summary>
    private static ConnectionProfile Clone(ConnectionProfile source) => new()
    {
        Name = source.Name,
        Group = source.Group,
        Host = source.Host,
        Port = source.Port,
        UserName = source.UserName,
        SavePassword = source.SavePassword,
        DefaultDatabase = source.DefaultDatabase,
        ServerType = source.ServerType,
        Charset = source.Charset,
        Collation = source.Collation,
        ConnectTimeoutSeconds = source.ConnectTimeoutSeconds,
        CommandTimeoutSeconds = source.CommandTimeoutSeconds,
        SslMode = source.SslMode,
        SshTunnel = source.SshTunnel,
        IsReadOnly = source.IsReadOnly,
        Environment = source.Environment,
        Color = source.Color,
        Notes = source.Notes
    };
}
