using System.Reflection;
using System.Windows;

namespace MelmeVel.App.Views.Dialogs;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        VersionText.Text = $"Version {version}";
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e) => Close();
}
