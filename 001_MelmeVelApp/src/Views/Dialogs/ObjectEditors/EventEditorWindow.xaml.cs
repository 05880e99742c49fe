/*
 * Code-behind for four modal editor dialogs that share one pattern: each takes its view model as
 * DataContext, closes with a true DialogResult when the view model raises RequestClose, and closes
 * with false from its cancel button. Setting DialogResult only works while the window was opened
 * with ShowDialog.
 */
using System.Windows;
using MelmeVel.App.ViewModels.ObjectEditors;

namespace MelmeVel.App.Views.Dialogs.ObjectEditors;

/// <summary>
/// Interaction logic for EventEditorWindow.xaml.
/// </summary>
public partial class EventEditorWindow : Window
{
    public EventEditorWindow(EventEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // Dispatcher.Invoke moves the close onto the window's thread, so the view model may raise
        // RequestClose from any thread.
        viewModel.RequestClose += (_, _) => Dispatcher.Invoke(() => DialogResult = true);
    }

    /// <summary>
    /// Setting DialogResult to false also closes the window, so the caller's ShowDialog returns
    /// false.
    /// </summary>
    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

/// <summary>
/// Interaction logic for RoutineEditorWindow.xaml.
/// </summary>
public partial class RoutineEditorWindow : Window
{
    public RoutineEditorWindow(RoutineEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.RequestClose += (_, _) => Dispatcher.Invoke(() => DialogResult = true);
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

/// <summary>
/// Interaction logic for TriggerEditorWindow.xaml.
/// </summary>
public partial class TriggerEditorWindow : Window
{
    public TriggerEditorWindow(TriggerEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.RequestClose += (_, _) => Dispatcher.Invoke(() => DialogResult = true);
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

/// <summary>
/// Interaction logic for ViewEditorWindow.xaml.
/// </summary>
public partial class ViewEditorWindow : Window
{
    public ViewEditorWindow(ViewEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.RequestClose += (_, _) => Dispatcher.Invoke(() => DialogResult = true);
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
