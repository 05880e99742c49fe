using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MelmeVel.App.Helpers;

/// <summary>What the views that hold data grids share.</summary>
public static class DataGridHelper
{
    /// <summary>
    /// AutoGeneratingColumn for a DataTable's columns: the header is plain text, so a '_' in the
    /// name is no access key, and the cells bind through the column's property descriptor rather
    /// than a path parsed from its name, so '.', '/', ']' or '(' in it do no harm.
    /// </summary>
    public static void ShowExactColumnName(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        e.Column.Header = new TextBlock { Text = e.PropertyName };
        if (e.Column is DataGridBoundColumn { Binding: Binding binding })
        {
            binding.Path = new PropertyPath("(0)", e.PropertyDescriptor);
        }
    }

    /// <summary>
    /// Commits an edit still open in <paramref name="grids"/> before a button of
    /// <paramref name="view"/> runs its command (toolbar buttons take no focus, so the grid keeps
    /// its edit) and before the view gets another data context (one view serves every tab of its
    /// type). An edit that cannot be committed is cancelled.
    /// </summary>
    public static void CommitEditsFirst(FrameworkElement view, params DataGrid[] grids)
    {
        void Commit()
        {
            foreach (var grid in grids)
            {
                if (!grid.CommitEdit(DataGridEditingUnit.Row, true))
                {
                    grid.CancelEdit(DataGridEditingUnit.Row);
                }
            }
        }

        view.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => Commit()));
        view.DataContextChanged += (_, _) => Commit();
    }
}
