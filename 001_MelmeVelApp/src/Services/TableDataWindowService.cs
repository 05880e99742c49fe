using System;
using System.Collections.Generic;
using System.Windows;
using MelmeVel.App.ViewModels;
using MelmeVel.App.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVel.App.Services;

/// <summary>
/// Opens "view data" / "edit data" windows for tables. Each window is singular for
/// a given connection + schema + table triple: requesting the same table again
/// activates the existing window instead of stacking duplicates. Closing a window
/// removes it from the registry so the table can be opened again later.
/// </summary>
public sealed class TableDataWindowService
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Case-sensitive, as a server may hold tables whose names differ only in case.
    /// </summary>
    private readonly Dictionary<string, TableDataWindow> _openWindows = new(StringComparer.Ordinal);

    public TableDataWindowService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Opens the data window for the specified table, or focuses the existing one
    /// if that table is already open.
    /// </summary>
    public void OpenTable(Guid connectionId, string schema, string tableName)
    {
        var key = BuildKey(connectionId, schema, tableName);

        if (_openWindows.TryGetValue(key, out var existing))
        {
            // A registered window that is no longer visible is dropped and replaced with a new
            // one.
            if (existing.IsVisible)
            {
                // Activate alone leaves a minimized window minimized, so it is restored first.
                if (existing.WindowState == WindowState.Minimized)
                {
                    existing.WindowState = WindowState.Normal;
                }

                existing.Activate();
                return;
            }

            _openWindows.Remove(key);
        }

        var viewModel = _serviceProvider.GetRequiredService<DataEditorViewModel>();
        var window = new TableDataWindow(viewModel)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };

        // Frees the key when the window closes, so the table can be opened again.
        window.Closed += (_, _) => _openWindows.Remove(key);

        _openWindows[key] = window;

        // Not awaited: the window is shown at once while the data loads.
        viewModel.InitializeAsync(connectionId, schema, tableName);

        window.Show();
    }

    private static string BuildKey(Guid connectionId, string schema, string tableName)
        => $"{connectionId:N}|{schema}|{tableName}";
}
