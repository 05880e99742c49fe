using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MelmeVel.App.ViewModels;

/// <summary>
/// Base for any document hosted in the MDI area. Derived VMs add their
/// domain-specific properties.
/// </summary>
public abstract partial class DocumentViewModelBase : ObservableObject
{
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private bool _isDirty;

    /// <summary>
    /// Raised only by the Close command, so the hosting view decides whether to actually close, for
    /// example after checking IsDirty.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// The generated command is CloseCommand; it is always enabled, whatever IsDirty is.
    /// </summary>
    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
