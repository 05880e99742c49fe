/*
 * Edits a connection through ConnectionEditorViewModel. The window closes with DialogResult true
 * when the view model raises RequestClose, and with false on Cancel. Password boxes push their
 * text into the view model on every change. A toggle swaps the masked password box for a plain
 * text box that shows the same value.
 */
using System.Windows;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views.Dialogs;

public partial class ConnectionEditorWindow : Window
{
    private readonly ConnectionEditorViewModel _viewModel;

    public ConnectionEditorWindow(ConnectionEditorViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.RequestClose += OnRequestClose;
        // Removing the handler on close stops the view model's event from keeping a reference to
        // this window after it is gone.
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(object? sender, EventArgs e)
    {
        DialogResult = true;
    }

    // PasswordBox does not support WPF data binding (security feature), so we sync via event.

    private void PasswordBoxControl_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Runs on every keystroke, so the view model's Password always matches the masked box.
        _viewModel.Password = PasswordBoxControl.Password;
    }

    private void SshPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.SshPassword = SshPasswordBox.Password;
    }

    private void SshPassphraseBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.SshPassphrase = SshPassphraseBox.Password;
    }

    private void RevealToggle_OnChecked(object sender, RoutedEventArgs e)
    {
        // The current password is copied into the plain text box before the boxes swap, so the
        // revealed text matches what was typed.
        RevealedPasswordBox.Text = _viewModel.Password;
        RevealedPasswordBox.Visibility = Visibility.Visible;
        PasswordBoxControl.Visibility = Visibility.Collapsed;
    }

    private void RevealToggle_OnUnchecked(object sender, RoutedEventArgs e)
    {
        // Writing the value back into the masked box raises PasswordChanged again, which stores
        // the same value in the view model. The ?? supplies an empty string when the view model
        // holds none.
        PasswordBoxControl.Password = _viewModel.Password ?? string.Empty;
        PasswordBoxControl.Visibility = Visibility.Visible;
        RevealedPasswordBox.Visibility = Visibility.Collapsed;
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
