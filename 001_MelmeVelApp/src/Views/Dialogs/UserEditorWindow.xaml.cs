/*
 * Code-behind for the user editor dialog: copies both password boxes into the view model and
 * closes with true only after a successful save.
 */
using System.Threading.Tasks;
using System.Windows;
using MelmeVel.App.ViewModels;

namespace MelmeVel.App.Views.Dialogs;

public partial class UserEditorWindow : Window
{
    public UserEditorWindow(UserEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private UserEditorViewModel ViewModel => (UserEditorViewModel)DataContext;

    /// <summary>
    /// PasswordBox.Password is not a dependency property, so each change is copied here by hand.
    /// </summary>
    private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.PasswordBox pb)
        {
            ViewModel.Password = pb.Password;
        }
    }

    private void ConfirmPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.PasswordBox pb)
        {
            ViewModel.ConfirmPassword = pb.Password;
        }
    }

    private async void SaveButton_OnClick(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) resumes on the UI thread to set DialogResult; a failed save keeps
        // the dialog open.
        var success = await ViewModel.SaveAsync().ConfigureAwait(true);
        if (success)
        {
            DialogResult = true;
        }
    }
}
