using System.Collections.Generic;
using System.Data;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;

namespace MelmeVel.App.ViewModels;

/// <summary>
/// Presents the outcome of a single executed statement and its result set.
/// </summary>
public sealed partial class ResultGridViewModel : ObservableObject
{
    private readonly IExportService? _exportService;
    private readonly IDialogService? _dialogService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ResultGridViewModel"/> class.
    /// </summary>
    /// <param name="statement">Statement result payload.</param>
    /// <param name="statementIndex">Zero-based statement order.</param>
    /// <param name="connectionId">Owning connection identifier.</param>
    /// <param name="schema">Active schema when available.</param>
    /// <param name="exportService">Service used to export the result set.</param>
    /// <param name="dialogService">Optional dialog service used for export prompts.</param>
    public ResultGridViewModel(
        QueryStatementResultDto statement,
        int statementIndex,
        Guid connectionId,
        string? schema,
        IExportService? exportService = null,
        IDialogService? dialogService = null)
    {
        _exportService = exportService;
        _dialogService = dialogService;
        ConnectionId = connectionId;
        Schema = schema;
        StatementIndex = statementIndex;
        SqlText = statement.SqlText;
        AffectedRows = statement.AffectedRows;
        LastInsertId = statement.LastInsertId;
        Duration = statement.Duration;
        IsSuccess = statement.IsSuccess;
        ErrorMessage = statement.ErrorMessage;
        Warnings = statement.Warnings;
        // A statement counts as having a result set only when it reports column names. A query
        // that returns columns but zero rows still counts.
        HasResultSet = statement.ColumnNames.Count > 0;
        Title = HasResultSet
            ? $"Result {statementIndex + 1} ({statement.Rows.Count} rows)"
            : $"Statement {statementIndex + 1}";
        Table = BuildDataTable(statement);
        // View wraps the table's default view, so sorting in the grid does not reorder Table
        // itself.
        View = Table.DefaultView;
    }

    /// <summary>
    /// Gets the connection identifier used to execute exports.
    /// </summary>
    public Guid ConnectionId { get; }

    /// <summary>
    /// Gets the active schema used for this result.
    /// </summary>
    public string? Schema { get; }

    /// <summary>
    /// Gets the zero-based statement order inside the submitted script.
    /// </summary>
    public int StatementIndex { get; }

    /// <summary>
    /// Gets the executed SQL text.
    /// </summary>
    public string SqlText { get; }

    /// <summary>
    /// Gets the user-facing result header.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// Gets affected rows reported by the driver.
    /// </summary>
    public long AffectedRows { get; }

    /// <summary>
    /// Gets the backend-reported last insert identifier when available.
    /// </summary>
    public long? LastInsertId { get; }

    /// <summary>
    /// Gets execution duration for diagnostics.
    /// </summary>
    public TimeSpan Duration { get; }

    /// <summary>
    /// Gets a value indicating whether execution succeeded.
    /// </summary>
    public bool IsSuccess { get; }

    /// <summary>
    /// Gets error text when execution failed.
    /// </summary>
    public string? ErrorMessage { get; }

    /// <summary>
    /// Gets warnings returned by the server.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>
    /// Gets a value indicating whether the statement returns tabular data.
    /// </summary>
    public bool HasResultSet { get; }

    /// <summary>
    /// Gets the tabular binding source.
    /// </summary>
    public DataTable Table { get; }

    /// <summary>
    /// Gets the sortable binding view.
    /// </summary>
    public DataView View { get; }

    [ObservableProperty]
    private int _selectedRowCount;

    /// <summary>
    /// Exports the full result set returned by this statement.
    /// </summary>
    /// <returns>Task describing the export operation.</returns>
    [RelayCommand]
    private async Task ExportAsync()
    {
        // Without both services the command does nothing, because both are optional constructor
        // arguments.
        if (_exportService is null || _dialogService is null)
        {
            return;
        }

        string? filter = "CSV files (*.csv)|*.csv|JSON files (*.json)|*.json|Excel files (*.xlsx)|*.xlsx|SQL files (*.sql)|*.sql|All files (*.*)|*.*";
        string? target = await _dialogService
            .ShowSaveFileDialogAsync("Export results", filter, "export.csv")
            .ConfigureAwait(true);
        // A cancelled save dialog ends the command without exporting.
        if (string.IsNullOrEmpty(target))
        {
            return;
        }

        string extension = Path.GetExtension(target).ToLowerInvariant();
        // The format comes from the chosen file's extension, compared in lowercase. Any extension
        // not listed here, or no extension at all, falls back to CSV.
        ExportFormat format = extension switch
        {
            ".json" => ExportFormat.Json,
            ".xlsx" => ExportFormat.Xlsx,
            ".sql" => ExportFormat.Sql,
            ".tsv" => ExportFormat.Tsv,
            ".xml" => ExportFormat.Xml,
            ".md" => ExportFormat.Markdown,
            ".html" => ExportFormat.Html,
            _ => ExportFormat.Csv
        };

        try
        {
            // The export sends the statement's SQL text as the query, so the data written comes
            // from the service rather than from the rows held in Table.
            ExportRequestDto request = new()
            {
                ConnectionId = ConnectionId,
                Schema = Schema ?? string.Empty,
                CustomQuery = SqlText,
                Format = format,
                DestinationPath = target,
                IncludeStructure = false,
                IncludeData = true
            };

            await _exportService.ExportAsync(request).ConfigureAwait(true);
            await _dialogService.ShowInformationAsync("Export complete", $"Results exported to {target}").ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // Failures are shown to the user and are not rethrown, so the command completes
            // normally.
            await _dialogService.ShowErrorAsync("Export failed", exception.Message).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Converts statement rows into a writable data table instance.
    /// </summary>
    /// <param name="statement">Query statement payload.</param>
    /// <returns>Mutable table representation.</returns>
    private static DataTable BuildDataTable(QueryStatementResultDto statement)
    {
        DataTable table = new();
        foreach (string columnName in statement.ColumnNames)
        {
            string uniqueName = columnName;
            // The suffix restarts at 1 for every source column name.
            int suffix = 1;
            // Duplicate column names get a numeric suffix because DataTable column names must be
            // unique. For example, "id", "id", "id" become "id", "id_1", "id_2". The loop keeps
            // incrementing past any suffixed name that is already taken.
            while (table.Columns.Contains(uniqueName))
            {
                uniqueName = $"{columnName}_{suffix++}";
            }

            // Columns are typed as object so that any driver value can be stored without
            // conversion.
            table.Columns.Add(uniqueName, typeof(object));
        }

        foreach (object?[] values in statement.Rows)
        {
            DataRow row = table.NewRow();
            // Both bounds are checked. A short row leaves its remaining cells at their default
            // value, and values beyond the column count are dropped.
            for (int columnIndex = 0; columnIndex < values.Length && columnIndex < table.Columns.Count; columnIndex++)
            {
                // Null values are stored as DBNull.Value, which is how a DataTable represents a
                // missing value.
                row[columnIndex] = values[columnIndex] ?? DBNull.Value;
            }

            table.Rows.Add(row);
        }

        return table;
    }
}
