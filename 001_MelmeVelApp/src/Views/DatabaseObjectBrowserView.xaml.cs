/*
 * Turns a double-click on the object list into a run of the view model's open command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views;

/// <summary>Object browser workspace view.</summary>
public partial class DatabaseObjectBrowserView : UserControl
{
    public DatabaseObjectBrowserView()
    {
        InitializeComponent();
    }

    private void ObjectList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // CanExecute is checked first, so a double-click the command would reject does nothing.
        if (DataContext is DatabaseObjectBrowserViewModel viewModel
            && viewModel.OpenSelectedCommand.CanExecute(null))
        {
            viewModel.OpenSelectedCommand.Execute(null);
        }
    }
}
