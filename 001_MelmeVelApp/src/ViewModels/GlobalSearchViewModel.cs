/*
 * Runs a search on one connection, either over row data in a schema or over objects depending on
 * SearchRowData, then fills Results with the hits and reports a count or error in StatusMessage;
 * IsSearching marks the call in progress.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;

namespace MelmeVel.App.ViewModels;

/// <summary>
/// ViewModel for the global-search panel. Drives the search service against
/// the selected connection.
/// </summary>
public sealed partial class GlobalSearchViewModel : ObservableObject
{
    private readonly ISearchService _searchService;

    [ObservableProperty] private Guid _connectionId;
    [ObservableProperty] private string? _schema;
    [ObservableProperty] private string _searchTerm = string.Empty;
    [ObservableProperty] private bool _searchRowData;
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private string? _statusMessage;

    public ObservableCollection<SearchResultItem> Results { get; } = new();

    public GlobalSearchViewModel(ISearchService searchService)
    {
        _searchService = searchService;
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // An empty connection id or a blank term returns without searching, leaving the earlier
        // Results and StatusMessage unchanged.
        if (ConnectionId == Guid.Empty || string.IsNullOrWhiteSpace(SearchTerm))
            return;

        IsSearching = true;
        try
        {
            IReadOnlyList<SearchResultItem> hits;
            if (SearchRowData)
            {
                hits = await _searchService.SearchDataAsync(ConnectionId, Schema ?? string.Empty, SearchTerm);
            }
            else
            {
                hits = await _searchService.SearchObjectsAsync(ConnectionId, SearchTerm);
            }

            // Results are cleared only after the service returns, so a failed search keeps the
            // previous hits; three hits, for example, give "3 match(es) found."
            Results.Clear();
            foreach (var h in hits) Results.Add(h);
            StatusMessage = $"{Results.Count} match(es) found.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Search failed: {ex.Message}";
        }
        finally
        {
            // The reset sits in finally so that a search which throws does not leave IsSearching
            // stuck at true.
            IsSearching = false;
        }
    }
}
