/*
 * Makes a double-click on the users grid act as the edit action. It runs EditUserCommand only when
 * DataContext is a UserManagementViewModel and that command's CanExecute allows it.
 */
using System.Windows.Controls;
using System.Windows.Input;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views;

public partial class UserManagementView : UserControl
{
    public UserManagementView()
    {
        InitializeComponent();
    }

    private void UsersGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is UserManagementViewModel vm
            && vm.EditUserCommand.CanExecute(null))
        {
            vm.EditUserCommand.Execute(null);
        }
    }
}
