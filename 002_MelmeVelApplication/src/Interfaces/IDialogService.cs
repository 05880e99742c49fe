/*
 * Abstracts user dialogs: information and error messages, yes/no confirmations, drop
 * confirmations, and file and folder pickers.
 */
using MelmeVel.Application.Dtos;

namespace MelmeVel.Application.Interfaces;

public interface IDialogService
{
    Task ShowInformationAsync(string title, string message, CancellationToken cancellationToken = default);

    Task ShowErrorAsync(string title, string message, CancellationToken cancellationToken = default);

    Task<bool> ConfirmAsync(string title, string message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a yes/no decision for a DropConfirmRequest, which carries the generated statement
    /// and the typed-confirmation flag.
    /// </summary>
    Task<bool> ConfirmDropAsync(DropConfirmRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each picker returns a nullable path string, so callers must handle null.
    /// </summary>
    Task<string?> ShowOpenFileDialogAsync(string title, string filter, CancellationToken cancellationToken = default);

    Task<string?> ShowSaveFileDialogAsync(string title, string filter, string defaultFileName, CancellationToken cancellationToken = default);

    Task<string?> ShowFolderPickerDialogAsync(string title, CancellationToken cancellationToken = default);
}
