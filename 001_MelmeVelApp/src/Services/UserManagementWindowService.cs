using System.Windows;
using MelmeVel.App.ViewModels;
using MelmeVel.App.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVel.App.Services;

/// <summary>
/// Opens the user management window of a connection, one per connection: asking again brings the
/// open one forward. Closing the connection closes its window.
/// </summary>
public sealed class UserManagementWindowService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly Dictionary<Guid, UserManagementWindow> _openWindows = new();

    public UserManagementWindowService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>Shows the window for the connection; <paramref name="label"/> names it in the title.</summary>
    public void Open(Guid connectionId, string? label)
    {
        if (_openWindows.TryGetValue(connectionId, out var open))
        {
            if (open.WindowState == WindowState.Minimized)
            {
                open.WindowState = WindowState.Normal;
            }

            open.Activate();
            return;
        }

        var viewModel = _serviceProvider.GetRequiredService<UserManagementViewModel>();
        var window = new UserManagementWindow(viewModel) { Owner = System.Windows.Application.Current?.MainWindow };
        window.Closed += (_, _) => _openWindows.Remove(connectionId);
        _openWindows[connectionId] = window;

        // Not awaited: the window shows at once and the user list fills in when loaded.
        _ = viewModel.InitializeAsync(connectionId, label);
        window.Show();
    }

    /// <summary>Closes the connection's window, if one is open.</summary>
    public void Close(Guid connectionId)
    {
        if (_openWindows.TryGetValue(connectionId, out var window))
        {
            window.Close();
        }
    }
}
