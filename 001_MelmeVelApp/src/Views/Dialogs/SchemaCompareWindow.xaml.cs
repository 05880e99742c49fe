/*
 * Code-behind for the schema comparison dialog, which binds its view model, starts loading
 * connections once the window has loaded, and closes from its close button.
 */
using System.Windows;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views.Dialogs;

/// <summary>
/// Interaction logic for SchemaCompareWindow.xaml.
/// </summary>
public partial class SchemaCompareWindow : Window
{
    public SchemaCompareWindow(SchemaCompareViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        Loaded += async (_, _) => await viewModel.LoadConnectionsCommand.ExecuteAsync(null);
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
