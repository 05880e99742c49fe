using System.Windows;
using System.Windows.Input;

namespace MelmeVel.App.Views.Dialogs;

/// <summary>
/// A simple dialog for prompting the user for text input.
/// </summary>
public partial class TextPromptDialog : Window
{
    public TextPromptDialog(string title, string label, string defaultText = "")
    {
        InitializeComponent();
        Title = title;
        LabelText.Text = label;
        InputBox.Text = defaultText;
        // Selecting the default text lets the first keystroke replace it.
        InputBox.SelectAll();
        
        // Focus is deferred to Loaded because the box cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) => InputBox.Focus();
    }

    /// <summary>
    /// Gets the text entered by the user.
    /// </summary>
    public string ResponseText { get; private set; }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        ResponseText = InputBox.Text;
        DialogResult = true;
    }

    private void InputBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter goes through the same path as OK, so the text is captured before the dialog
            // closes.
            OkButton_OnClick(sender, e);
        }
    }
}
