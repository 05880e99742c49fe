/*
 * Runs a live server-monitoring view. A dispatcher timer repeatedly calls RefreshAsync, which
 * reloads the process list and status variables from the monitor service and loads configuration
 * variables once. It then derives queries per second and connection counts into rolling histories
 * of at most sixty points. InitializeAsync sets the connection and title, then StartAsync does one
 * immediate refresh before starting the timer. Refresh failures are shown in StatusMessage rather
 * than thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Models;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace MelmeVel.App.ViewModels;

public sealed partial class ServerMonitorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// At the default 3-second interval, sixty points cover about three minutes.
    /// </summary>
    private const int MaxHistoryPoints = 60;

    private readonly IServerMonitorService _serverMonitorService;
    private readonly IDialogService _dialogService;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Stays null until the first parsed Queries sample, so the first refresh leaves CurrentQps at
    /// 0.
    /// </summary>
    private long? _lastQueriesCounter;
    private DateTime? _lastSampleAtUtc;

    [ObservableProperty] private string _title = "Server Monitor";
    [ObservableProperty] private Guid _connectionId;
    [ObservableProperty] private int _refreshIntervalSeconds = 3;
    [ObservableProperty] private bool _isMonitoring;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private double _currentQps;
    [ObservableProperty] private double _currentConnections;

    public ObservableCollection<double> QpsHistory { get; } = new();

    public ObservableCollection<double> ConnectionsHistory { get; } = new();

    public ObservableCollection<ProcessInfo> Processes { get; } = new();

    public ObservableCollection<KeyValuePair<string, string>> StatusVariables { get; } = new();

    public ObservableCollection<KeyValuePair<string, string>> ConfigurationVariables { get; } = new();

    public ServerMonitorViewModel(IServerMonitorService serverMonitorService, IDialogService dialogService)
    {
        _serverMonitorService = serverMonitorService;
        _dialogService = dialogService;
        // Later changes to RefreshIntervalSeconds take effect only when StartMonitoring runs
        // again.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(RefreshIntervalSeconds) };
        // Ticks arrive on the dispatcher thread, and RefreshAsync catches its own exceptions. The
        // bound collections are therefore changed on the UI thread, and errors do not escape the
        // handler.
        _timer.Tick += async (_, _) => await RefreshAsync().ConfigureAwait(true);
    }

    public async Task InitializeAsync(Guid connectionId, string title)
    {
        ConnectionId = connectionId;
        Title = $"Server Monitor — {title}";
        await StartAsync().ConfigureAwait(true);
    }

    public async Task StartAsync()
    {
        await RefreshAsync().ConfigureAwait(true);
        StartMonitoring();
    }

    public void Stop()
    {
        StopMonitoring();
    }

    [RelayCommand]
    private void StartMonitoring()
    {
        // Zero or negative intervals are clamped to 1 second.
        _timer.Interval = TimeSpan.FromSeconds(Math.Max(1, RefreshIntervalSeconds));
        _timer.Start();
        IsMonitoring = true;
    }

    [RelayCommand]
    private void StopMonitoring()
    {
        _timer.Stop();
        IsMonitoring = false;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            var processes = await _serverMonitorService.GetProcessListAsync(ConnectionId).ConfigureAwait(true);
            Processes.Clear();
            foreach (var process in processes.OrderByDescending(p => p.TimeSeconds))
            {
                Processes.Add(process);
            }

            var status = await _serverMonitorService.GetStatusVariablesAsync(ConnectionId).ConfigureAwait(true);
            StatusVariables.Clear();
            foreach (var item in status.OrderBy(k => k.Key))
            {
                StatusVariables.Add(item);
            }

            // Configuration is fetched only while the collection is empty. Once filled, it is not
            // reloaded. If the fetch throws, it is retried on the next refresh.
            if (ConfigurationVariables.Count == 0)
            {
                var config = await _serverMonitorService.GetConfigurationVariablesAsync(ConnectionId).ConfigureAwait(true);
                foreach (var item in config.OrderBy(k => k.Key))
                {
                    ConfigurationVariables.Add(item);
                }
            }

            // The process count is passed as the fallback connection count for when
            // Threads_connected is missing or unparsable.
            UpdateDerivedMetrics(status, processes.Count);
            StatusMessage = $"Last refreshed {DateTime.Now:HH:mm:ss}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Refresh failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task KillProcessAsync(ProcessInfo? process)
    {
        if (process is null)
        {
            return;
        }

        var ok = await _dialogService.ConfirmAsync(
            "Kill process",
            $"Terminate process #{process.Id} ({process.User}@{process.Host})?").ConfigureAwait(true);
        if (!ok)
        {
            return;
        }

        try
        {
            await _serverMonitorService.KillProcessAsync(ConnectionId, process.Id).ConfigureAwait(true);
            // Refreshing here lets the killed process drop out of the list.
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("Kill process failed", ex.Message).ConfigureAwait(true);
        }
    }

    private void UpdateDerivedMetrics(IReadOnlyDictionary<string, string> status, int connectionCount)
    {
        var now = DateTime.UtcNow;
        CurrentConnections = connectionCount;
        // Queries is a cumulative counter, so the rate is its change divided by elapsed time. For
        // example, 1000 then 1300 three seconds apart gives 100. A counter reset gives a negative
        // rate, which is clamped to 0.
        if (status.TryGetValue("Queries", out var queriesText) && long.TryParse(queriesText, out var queries))
        {
            if (_lastQueriesCounter is { } previous && _lastSampleAtUtc is { } previousAt)
            {
                var seconds = (now - previousAt).TotalSeconds;
                // Skips two samples with the same timestamp, which would otherwise divide by zero.
                if (seconds > 0)
                {
                    CurrentQps = Math.Max(0, (queries - previous) / seconds);
                }
            }

            _lastQueriesCounter = queries;
            _lastSampleAtUtc = now;
        }

        // A parsable Threads_connected value replaces the process-count fallback.
        if (status.TryGetValue("Threads_connected", out var connectedText) && double.TryParse(connectedText, out var connected))
        {
            CurrentConnections = connected;
        }

        // Both histories get a point on every successful refresh, even when QPS was not
        // recomputed, so the last rate is repeated.
        AppendHistory(QpsHistory, CurrentQps);
        AppendHistory(ConnectionsHistory, CurrentConnections);
    }

    private static void AppendHistory(ObservableCollection<double> history, double value)
    {
        history.Add(value);
        // The oldest points are trimmed from the front, so adding a 61st point removes the first
        // one.
        while (history.Count > MaxHistoryPoints)
        {
            history.RemoveAt(0);
        }
    }

    public void Dispose()
    {
        // Disposal only stops the timer; the Tick handler stays attached.
        Stop();
    }
}
