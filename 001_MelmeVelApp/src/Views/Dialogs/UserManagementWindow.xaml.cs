/*
 * Code-behind for the user management window; it only sets the given view model as its
 * DataContext.
 */
using System.Windows;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views.Dialogs;

/// <summary>
/// Interaction logic for UserManagementWindow.xaml
/// </summary>
public partial class UserManagementWindow : Window
{
    public UserManagementWindow(UserManagementViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
