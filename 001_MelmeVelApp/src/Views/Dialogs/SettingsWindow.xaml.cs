/*
 * Code-behind for the settings dialog: the view model becomes the DataContext and the close button
 * closes the window without setting DialogResult.
 */
using System.Windows;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views.Dialogs;

/// <summary>
/// Interaction logic for SettingsWindow.xaml.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
