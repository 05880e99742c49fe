/*
 * Shows the running version in the about dialog and closes on OK.
 */
using System.Reflection;
using System.Windows;
using MelmeVel.Core.Constants;

namespace MelmeVel.App.Views.Dialogs;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? AppConstants.Version;
        VersionText.Text = $"Version {version}";
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e) => Close();
}
