/*
 * Connects the SQL editor's run and explain buttons to the view model, passing it the editor's
 * text and caret position.
 */
using System.Windows;
using System.Windows.Controls;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views;

/// <summary>SQL editor workspace view (text editing toolbar over the editor surface).</summary>
public partial class SqlEditorView : UserControl
{
    public SqlEditorView()
    {
        InitializeComponent();
    }

    private SqlEditorViewModel? ViewModel => DataContext as SqlEditorViewModel;

    private async void RunSelectedButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            // Only the selected text is sent; handling an empty selection is left to the view
            // model.
            await ViewModel.ExecuteSelectedAsync(Editor.SelectedText).ConfigureAwait(true);
        }
    }

    private async void RunCurrentButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            // The whole text plus CaretOffset lets the view model find the statement at the caret;
            // Explain below sends the same pair.
            await ViewModel.ExecuteCurrentStatementAsync(Editor.Text, Editor.CaretOffset).ConfigureAwait(true);
        }
    }

    private async void ExplainButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            await ViewModel.ExplainAsync(Editor.Text, Editor.CaretOffset).ConfigureAwait(true);
        }
    }
}
