using CommunityToolkit.Mvvm.ComponentModel;
using MelmeVel.Core.Models;
using System.Collections.ObjectModel;

namespace MelmeVel.App.ViewModels.Tree;

public sealed partial class TreeNodeViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private TreeNodeKind _kind;

    [ObservableProperty]
    private string? _detail;

    [ObservableProperty]
    private Guid? _connectionId;

    [ObservableProperty]
    private string? _schema;

    [ObservableProperty]
    private string? _objectName;

    [ObservableProperty]
    private ConnectionProfile? _connectionProfile;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isLoading;

    private Func<TreeNodeViewModel, Task>? _loadChildren;
    private bool _isLoaded;

    public ObservableCollection<TreeNodeViewModel> Children { get; } = [];

    public TreeNodeViewModel(string name, TreeNodeKind kind)
    {
        Name = name;
        Kind = kind;

        // Connection, database and folder nodes start with a placeholder child so the tree shows an expander
        // before any children are loaded.
        if (kind != TreeNodeKind.Placeholder && CanHaveChildren(kind))
            Children.Add(CreatePlaceholderNode());
    }

    public void SetChildLoader(Func<TreeNodeViewModel, Task> loader) => _loadChildren = loader;

    /// <summary>
    /// Resets the node to its unloaded state, so the next expand runs the loader again.
    /// </summary>
    public void InvalidateChildren()
    {
        _isLoaded = false;
        Children.Clear();
        if (CanHaveChildren(Kind))
            Children.Add(CreatePlaceholderNode());
        // An expanded node gets no further expand, so it loads again at once.
        if (IsExpanded && _loadChildren is not null)
            _ = LoadAsync();
    }

    async private Task LoadAsync()
    {
        // Stops a second expand from starting a parallel load while one is still running.
        if (IsLoading)
            return;

        IsLoading = true;
        try
        {
            var loading = Children.Where(c => c.Kind == TreeNodeKind.Placeholder).ToList();
            if (_loadChildren is not null)
                await _loadChildren(this);

            // Only the "loading" placeholders go; a placeholder the loader added tells of its
            // failure, so it stays and the node stays unloaded for a later expand to retry.
            foreach (var placeholder in loading)
                Children.Remove(placeholder);
            _isLoaded = !Children.Any(c => c.Kind == TreeNodeKind.Placeholder);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static TreeNodeViewModel CreatePlaceholderNode() => new("Yükleniyor...", TreeNodeKind.Placeholder);

    private static bool CanHaveChildren(TreeNodeKind kind) => kind is TreeNodeKind.Connection or TreeNodeKind.Database or TreeNodeKind.Folder;

    partial void OnIsExpandedChanged(bool value)
    {
        // Fire-and-forget, since a property-change hook cannot await; nodes without a loader keep
        // their placeholder.
        if (value && !_isLoaded && _loadChildren is not null)
            _ = LoadAsync();
    }
}
