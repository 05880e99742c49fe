/*
 * Hooks the data editor grid up to the shared grid helpers and passes the selected rows to the
 * view model for deletion.
 */
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelmeVel.App.Helpers;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views;

/// <summary>Data editor grid view.</summary>
public partial class DataEditorView : UserControl
{
    public DataEditorView()
    {
        InitializeComponent();
        Grid.AutoGeneratingColumn += DataGridHelper.ShowExactColumnName;
        DataGridHelper.CommitEditsFirst(this, Grid);
    }

    private void DeleteRowsButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is DataEditorViewModel viewModel)
        {
            // OfType keeps only DataRowView items, so the grid's new-row placeholder and any other
            // kind of selected item are left out.
            viewModel.MarkRowsForDeletion(Grid.SelectedItems.OfType<DataRowView>());
        }
    }
}
