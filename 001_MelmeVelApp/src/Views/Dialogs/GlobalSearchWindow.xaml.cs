/*
 * Runs a global search. Pressing Enter in the search box awaits the view model's SearchCommand.
 * Double-clicking a result row shows that row's preview in a message box whose title gives where
 * the match was found.
 */
using System.Windows;
using System.Windows.Input;
using MelmeVel.App.ViewModels;
using MelmeVel.Application.Interfaces;

namespace MelmeVel.App.Views.Dialogs;

public partial class GlobalSearchWindow : Window
{
    public GlobalSearchWindow(GlobalSearchViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Yields null when DataContext is not a GlobalSearchViewModel, so each handler checks it
    /// before use.
    /// </summary>
    private GlobalSearchViewModel? ViewModel => DataContext as GlobalSearchViewModel;

    private async void SearchBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (ViewModel is not null)
                await ViewModel.SearchCommand.ExecuteAsync(null);
        }
    }

    private void ResultsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Controls.DataGrid dg
            && dg.SelectedItem is SearchResultItem item)
        {
            // Builds the match location. A schema-only hit gives the schema alone, a table hit
            // gives schema.table, and a column hit gives schema.table.column, e.g.
            // "dbo.Users.Email".
            var path = item.TableName is null
                ? item.Schema
                : $"{item.Schema}.{item.TableName}{(item.ColumnName is null ? string.Empty : "." + item.ColumnName)}";

            MessageBox.Show(
                item.Preview ?? "(no preview available)",
                $"Match: {path}",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
