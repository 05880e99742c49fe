/*
 * Hosts the visual query builder and passes UI events to QueryBuilderViewModel. Expanding a table
 * loads its columns. A join's remove button removes that join. Use Query generates the SQL and
 * then closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views.Dialogs;

public partial class QueryBuilderWindow : Window
{
    public QueryBuilderWindow(QueryBuilderViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private QueryBuilderViewModel? ViewModel => DataContext as QueryBuilderViewModel;

    private async void TableExpander_OnExpanded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        // The expander's DataContext is the table it renders, and that table is passed to the
        // command that loads its columns.
        if (sender is Expander exp && exp.DataContext is QueryBuilderTable table)
            await ViewModel.LoadColumnsCommand.ExecuteAsync(table);
    }

    private void RemoveJoinButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        if (sender is FrameworkElement el && el.DataContext is QueryBuilderJoin join)
            ViewModel.RemoveJoinCommand.Execute(join);
    }

    private void UseQueryButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The SQL is generated before DialogResult is set, because setting DialogResult true
        // closes the window; this way the generated text is already in the view model.
        ViewModel?.GenerateSqlCommand.Execute(null);
        DialogResult = true;
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
