/*
 * Asks the user to confirm dropping a database object, showing the statement that will run. When
 * the request demands it, the dialog also makes the user type the object name back. The caller
 * reads DialogResult true as consent and false as cancel.
 */
using MelmeVel.Application.Dtos;
using System.Windows;
using System.Windows.Controls;

namespace MelmeVel.App.Views.Dialogs;

public partial class ConfirmDropDialog : Window
{
    private readonly DropConfirmRequest _request;

    public ConfirmDropDialog(DropConfirmRequest request)
    {
        InitializeComponent();
        _request = request;

        HeaderText.Text = $"Drop {request.ObjectType} '{request.ObjectName}'?";
        // With an estimate of 12345 rows, the message reads "This action cannot be undone (~12,345
        // rows will be lost)." with culture-specific separators; without one, the bracket is left
        // out.
        MessageText.Text = $"This action cannot be undone{(request.EstimatedRowsAffected is { } rows ? $" (~{rows:N0} rows will be lost)" : string.Empty)}.";
        StatementText.Text = request.GeneratedStatement;

        if (request.RequiresTypedConfirmation)
        {
            TypedConfirmPanel.Visibility = Visibility.Visible;
            TypedConfirmLabel.Text = $"Type \"{request.ObjectName}\" to confirm:";
            // Confirm stays disabled until the text-changed handler sees an exact match.
            ConfirmButton.IsEnabled = false;
        }
    }

    private void TypedConfirmBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Ordinal comparison is case-sensitive, so typing "orders" for an object named "Orders"
        // keeps the button disabled.
        ConfirmButton.IsEnabled = string.Equals(TypedConfirmBox.Text, _request.ObjectName, StringComparison.Ordinal);
    }

    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;

    private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
