/*
 * Hosts the backup screen by setting the given BackupViewModel as DataContext, so XAML bindings
 * drive the work; Close simply closes the window.
 */
using System.Windows;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views.Dialogs;

public partial class BackupWindow : Window
{
    public BackupWindow(BackupViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
}
