using System.Windows.Controls;
using MelmeVel.App.Helpers;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views;

/// <summary>Read-only results grid view.</summary>
public partial class ResultGridView : UserControl
{
    public ResultGridView()
    {
        InitializeComponent();
        ResultsGrid.AutoGeneratingColumn += DataGridHelper.ShowExactColumnName;
    }

    private void ResultsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Mirrors the selection into the view model so the grid can report selected counts.
        if (DataContext is ResultGridViewModel viewModel && sender is DataGrid grid)
        {
            // Holds the count only. The selected rows themselves are not copied into the view
            // model.
            viewModel.SelectedRowCount = grid.SelectedItems.Count;
        }
    }
}
