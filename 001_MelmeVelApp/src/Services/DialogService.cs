using System.Windows;
using MelmeVel.App.Views.Dialogs;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using Microsoft.Win32;

namespace MelmeVel.App.Services;

/// <summary>
/// Message boxes, the Windows file and folder dialogs and the drop confirmation, each owned by
/// the active window. The dialogs are modal, so every task is already complete when returned.
/// </summary>
public sealed class DialogService : IDialogService
{
    public Task ShowInformationAsync(string title, string message, CancellationToken cancellationToken = default)
    {
        Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        return Task.CompletedTask;
    }

    public Task ShowErrorAsync(string title, string message, CancellationToken cancellationToken = default)
    {
        Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        return Task.CompletedTask;
    }

    public Task<bool> ConfirmAsync(string title, string message, CancellationToken cancellationToken = default) =>
        Task.FromResult(Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);

    public Task<bool> ConfirmDropAsync(DropConfirmRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new ConfirmDropDialog(request) { Owner = ActiveWindow }.ShowDialog() == true);

    public Task<string?> ShowOpenFileDialogAsync(string title, string filter, CancellationToken cancellationToken = default)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        return Task.FromResult(dialog.ShowDialog(ActiveWindow) == true ? dialog.FileName : null);
    }

    public Task<string?> ShowSaveFileDialogAsync(string title, string filter, string defaultFileName, CancellationToken cancellationToken = default)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = filter, FileName = defaultFileName };
        return Task.FromResult(dialog.ShowDialog(ActiveWindow) == true ? dialog.FileName : null);
    }

    public Task<string?> ShowFolderPickerDialogAsync(string title, CancellationToken cancellationToken = default)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return Task.FromResult(dialog.ShowDialog(ActiveWindow) == true ? dialog.FolderName : null);
    }

    /// <summary>The window the user is working in, else the main window; null before either exists.</summary>
    private static Window? ActiveWindow =>
        System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? System.Windows.Application.Current?.MainWindow;

    private static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image) =>
        ActiveWindow is { } owner
            ? MessageBox.Show(owner, message, title, buttons, image)
            : MessageBox.Show(message, title, buttons, image);
}
