using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Infrastructure.Services;

namespace MelmeVel.App.ViewModels;

/// <summary>
/// A SQL editor tab: the script text, the connection and schema it runs against, and one result
/// tab per statement of the last run. Statements run through <see cref="IQueryService"/> as typed.
/// </summary>
public sealed partial class SqlEditorViewModel : DocumentViewModelBase
{
    private static int s_count;

    private readonly IQueryService _queryService;
    private readonly IExportService _exportService;
    private readonly IDialogService _dialogService;

    [ObservableProperty] private string _sqlText = string.Empty;
    [ObservableProperty] private string? _filePath;
    [ObservableProperty] private Guid _connectionId;
    [ObservableProperty] private string _connectionName = string.Empty;
    [ObservableProperty] private string? _schema;
    [ObservableProperty] private long _lastRowCount;
    [ObservableProperty] private TimeSpan _lastDuration;
    [ObservableProperty] private bool _isExecuting;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private ResultGridViewModel? _selectedResult;

    public SqlEditorViewModel(IQueryService queryService, IExportService exportService, IDialogService dialogService)
    {
        _queryService = queryService;
        _exportService = exportService;
        _dialogService = dialogService;
        Title = $"Query {Interlocked.Increment(ref s_count)}";
    }

    /// <summary>One entry per statement of the last run, in script order.</summary>
    public ObservableCollection<ResultGridViewModel> Results { get; } = new();

    /// <summary>Any edit leaves unsaved changes.</summary>
    partial void OnSqlTextChanged(string value) => IsDirty = true;

    /// <summary>A file just opened or saved matches the text, so it starts clean.</summary>
    partial void OnFilePathChanged(string? value) => IsDirty = false;

    [RelayCommand]
    private Task ExecuteAllAsync() => RunAsync(SqlText);

    /// <summary>Asks the server to stop the query this editor's connection is running.</summary>
    [RelayCommand]
    private async Task StopAsync()
    {
        if (IsExecuting)
        {
            await _queryService.CancelRunningQueryAsync(ConnectionId).ConfigureAwait(true);
        }
    }

    /// <summary>Runs the selected text; an empty selection runs nothing.</summary>
    public Task ExecuteSelectedAsync(string selectedText) => RunAsync(selectedText);

    public Task ExecuteCurrentStatementAsync(string text, int caretOffset) => RunAsync(SqlScriptSplitter.StatementAt(text, caretOffset));

    /// <summary>Shows the server's plan for the statement under the caret.</summary>
    public Task ExplainAsync(string text, int caretOffset)
    {
        var sql = SqlScriptSplitter.StatementAt(text, caretOffset);
        return ExecuteAsync(sql, () => _queryService.ExplainAsync(ConnectionId, sql, Schema));
    }

    private Task RunAsync(string sql) => ExecuteAsync(sql, () => _queryService.ExecuteAsync(
        new QueryRequestDto { ConnectionId = ConnectionId, Database = Schema, SqlText = sql }));

    /// <summary>
    /// Replaces the results with those of <paramref name="run"/>. Blank SQL does nothing; failures
    /// show in <see cref="StatusMessage"/> and in the failed statement's result tab.
    /// </summary>
    private async Task ExecuteAsync(string sql, Func<Task<QueryExecutionResultDto>> run)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return;
        }

        if (ConnectionId == Guid.Empty)
        {
            await _dialogService.ShowInformationAsync("Not connected", "Connect to a server first.").ConfigureAwait(true);
            return;
        }

        IsExecuting = true;
        StatusMessage = "Running…";
        try
        {
            var result = await run().ConfigureAwait(true);
            Results.Clear();
            for (var i = 0; i < result.Statements.Count; i++)
            {
                Results.Add(new ResultGridViewModel(result.Statements[i], i, ConnectionId, Schema, _exportService, _dialogService));
            }

            // The first result set is shown, else the first statement (e.g. an error).
            SelectedResult = Results.FirstOrDefault(r => r.HasResultSet) ?? Results.FirstOrDefault();
            LastRowCount = result.Statements.Sum(s => s.ColumnNames.Count > 0 ? s.Rows.Count : s.AffectedRows);
            LastDuration = result.TotalDuration;
            StatusMessage = result.IsSuccess
                ? $"{result.Statements.Count} statement(s), {LastRowCount:N0} row(s), {LastDuration.TotalMilliseconds:N0} ms."
                : result.ErrorMessage ?? "The query failed.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Query failed: " + ex.Message;
        }
        finally
        {
            IsExecuting = false;
        }
    }
}
