/*
 * Guards access with the master password. Unlock, or Enter in the box, checks the typed text
 * through MasterPasswordService. On success the dialog closes with DialogResult true. On failure
 * it shows an error, clears the box and returns focus to it. Exit closes with false.
 */
using MelmeVel.Infrastructure.Security;
using System.Windows;
using System.Windows.Input;

namespace MelmeVel.App.Views.Dialogs;

public partial class MasterPasswordDialog : Window
{
    private readonly MasterPasswordService _masterPasswordService;

    public MasterPasswordDialog(MasterPasswordService masterPasswordService)
    {
        InitializeComponent();
        _masterPasswordService = masterPasswordService;
    }

    private async void UnlockButton_OnClick(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) resumes on the UI thread, which is needed because the code then
        // sets DialogResult and touches controls.
        var isValid = await _masterPasswordService.VerifyMasterPasswordAsync(PasswordBoxControl.Password).ConfigureAwait(true);
        if (isValid)
        {
            DialogResult = true;
        }
        else
        {
            ErrorText.Text = "Incorrect password. Please try again.";
            PasswordBoxControl.Clear();
            PasswordBoxControl.Focus();
        }
    }

    private void PasswordBoxControl_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter reuses the click handler. Because that handler is async void, this call
            // returns at its first await without waiting for the check to finish.
            UnlockButton_OnClick(sender, e);
        }
    }

    private void ExitButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
