/*
 * Wires the table designer's three grids to the shared edit-commit helper. Each remove button
 * calls the matching view model command with that grid's selected row.
 */
using System.Windows;
using System.Windows.Controls;
using MelmeVel.App.Helpers;
using MelmeVel.App.ViewModels;
using MelmeVel.Core.Models;

namespace MelmeVel.App.Views;

/// <summary>Table designer workspace view.</summary>
public partial class TableDesignerView : UserControl
{
    public TableDesignerView()
    {
        InitializeComponent();
        // All three grids are passed in one call, so the same helper covers columns, indexes and
        // foreign keys.
        DataGridHelper.CommitEditsFirst(this, ColumnsGrid, IndexesGrid, ForeignKeysGrid);
    }

    private TableDesignerViewModel? ViewModel => DataContext as TableDesignerViewModel;

    private void RemoveColumnButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The type test skips clicks with no selection or with the new-row placeholder selected;
        // the same pattern guards the index and foreign key buttons.
        if (ColumnsGrid.SelectedItem is ColumnDesignModel column)
        {
            // When DataContext is not a TableDesignerViewModel, the call is skipped.
            ViewModel?.RemoveColumnCommand.Execute(column);
        }
    }

    private void RemoveIndexButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (IndexesGrid.SelectedItem is IndexEditRow index)
        {
            ViewModel?.RemoveIndexCommand.Execute(index);
        }
    }

    private void RemoveForeignKeyButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (ForeignKeysGrid.SelectedItem is ForeignKeyEditRow foreignKey)
        {
            ViewModel?.RemoveForeignKeyCommand.Execute(foreignKey);
        }
    }
}
