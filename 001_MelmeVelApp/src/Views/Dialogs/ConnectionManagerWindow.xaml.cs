/*
 * Lists saved connections through ConnectionManagerViewModel. Connect closes with DialogResult
 * true and Close with false, so the caller can tell whether the user chose to connect.
 */
using System.Windows;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views.Dialogs;

public partial class ConnectionManagerWindow : Window
{
    public ConnectionManagerWindow(ConnectionManagerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void ConnectButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
