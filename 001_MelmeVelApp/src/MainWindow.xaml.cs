/*
 * Binds the main window to MainViewModel and starts the view model's initialization once the
 * window has loaded. Tree selection, right-click selection and double-click or Enter activation go
 * to the view model's Tree. F11 or a menu item toggles a borderless full-screen mode, whose fields
 * keep the earlier state, style and resize mode so that the next toggle restores them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelmeVel.App.Helpers;
using MelmeVel.App.ViewModels;
using MelmeVel.App.ViewModels.Tree;

namespace MelmeVel.App;

/// <summary>The main workspace window. Hosts the menu, toolbar, and document panels.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Captured on entering full screen and read back on leaving; these are meaningful only while
    /// _isFullScreen is true.
    /// </summary>
    private WindowState _preFullScreenState;
    private WindowStyle _preFullScreenStyle;
    private ResizeMode _preFullScreenResizeMode;
    private bool _isFullScreen;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;

        // Initialization waits for Loaded, so the view model starts its work after the window's
        // content has been loaded.
        Loaded += async (_, _) =>
        {
            await viewModel.InitializeAsync().ConfigureAwait(true);
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Runs once the native window handle exists, which is earlier than the Loaded class
        // handler registered in App.
        WindowThemeHelper.ApplyThemeToWindow(this, WindowThemeHelper.IsDarkThemeActive);
    }
    private MainViewModel? ViewModel => DataContext as MainViewModel;

    private void ObjectTree_OnSelectedItemChanged(object? sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        if (ViewModel is not null)
        {
            // Anything that is not a TreeNodeViewModel, including a null NewValue when the
            // selection clears, becomes null.
            ViewModel.Tree.SelectedNode = e.NewValue as TreeNodeViewModel;
        }
    }

    /// <summary>
    /// Selects the node under a right click, so the context menu acts on that node.
    /// </summary>
    private void ObjectTree_OnPreviewMouseRightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (GetTreeNodeFromEvent(e) is { } node)
        {
            node.IsSelected = true;
        }
    }

    private async void ObjectTree_OnMouseDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // Double-clicks outside any node, such as on empty tree space, are ignored.
        if (GetTreeNodeFromEvent(e) is not TreeNodeViewModel node)
        {
            return;
        }

        e.Handled = true;
        await ViewModel.Tree.ActivateNodeAsync(node).ConfigureAwait(true);
    }

    private static TreeNodeViewModel? GetTreeNodeFromEvent(RoutedEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return null;
        }

        // Walks up the visual parents from the clicked element, and the nearest TreeViewItem wins,
        // so a click on a nested child returns the child rather than its parent.
        for (var element = source; element is not null; element = VisualTreeHelper.GetParent(element))
        {
            if (element is TreeViewItem { DataContext: TreeNodeViewModel node })
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>
    /// Toggles the full-screen workspace presentation.
    /// </summary>
    private void FullScreenMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleFullScreen();
    }

    private void ToggleFullScreen()
    {
        if (!_isFullScreen)
        {
            _preFullScreenState = WindowState;
            _preFullScreenStyle = WindowStyle;
            _preFullScreenResizeMode = ResizeMode;
            // Style and resize mode change before maximizing, so the maximized window is laid out
            // without its border.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _isFullScreen = true;
        }
        else
        {
            // Puts back the style, resize mode and state captured on entry.
            WindowStyle = _preFullScreenStyle;
            ResizeMode = _preFullScreenResizeMode;
            WindowState = _preFullScreenState;
            _isFullScreen = false;
        }
    }

    protected override async void OnPreviewKeyDown(KeyEventArgs e)
    {
        // F11 toggles the full-screen workspace presentation.
        if (e.Key == Key.F11)
        {
            ToggleFullScreen();
            e.Handled = true;
            return;
        }

        // Standard tree Enter behavior: Enter activates the selected tree node.
        if (e.Key == Key.Enter && ObjectTree.IsKeyboardFocusWithin && ViewModel?.Tree.SelectedNode is { } node)
        {
            // Handled before the await, which lets a failure reach the application's handler as
            // the double-click's does.
            e.Handled = true;
            await ViewModel!.Tree.ActivateNodeAsync(node).ConfigureAwait(true);
            return;
        }

        // Other keys, and Enter when the tree lacks focus or has no selected node, fall through to
        // the base handling.
        base.OnPreviewKeyDown(e);
    }
}
