/*
 * Code-behind for the server monitor dialog, which binds its view model, kills the selected
 * process on request and disposes the view model when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using MelmeVel.App.ViewModels;
using MelmeVel.Core.Models;

namespace MelmeVel.App.Views.Dialogs;

/// <summary>
/// Interaction logic for ServerMonitorWindow.xaml
/// </summary>
public partial class ServerMonitorWindow : Window
{
    private readonly ServerMonitorViewModel _viewModel;

    public ServerMonitorWindow(ServerMonitorViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private async void KillProcessButton_OnClick(object sender, RoutedEventArgs e)
    {
        // With no selection, or a selected row that is not a ProcessInfo, the click does nothing.
        if (ProcessesGrid.SelectedItem is ProcessInfo process)
        {
            await _viewModel.KillProcessCommand.ExecuteAsync(process);
        }
    }

    private void ServerMonitorWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _viewModel.Dispose();
    }
}
