/*
 * Code-behind for the table data window; it only sets the data editor view model as DataContext.
 */
using System.Windows;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views.Dialogs;

/// <summary>
/// Interaction logic for TableDataWindow.xaml
/// </summary>
public partial class TableDataWindow : Window
{
    public TableDataWindow(DataEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
