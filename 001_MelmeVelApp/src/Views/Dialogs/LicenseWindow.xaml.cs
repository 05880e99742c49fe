/*
 * Shows license details bound from the given LicenseViewModel; Close simply closes the window.
 */
using System.Windows;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views.Dialogs;

public partial class LicenseWindow : Window
{
    public LicenseWindow(LicenseViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
}
