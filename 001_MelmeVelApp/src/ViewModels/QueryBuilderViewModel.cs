/*
 * Builds a SQL SELECT statement from table, column and join choices bound to a view.
 * LoadTablesAsync fills Tables from the metadata service for the current ConnectionId and Schema.
 * LoadColumnsAsync then fetches one table's columns on demand. GenerateSql reads the IsSelected
 * flags, Joins, WhereClause and LimitRowCount, and writes the text into GeneratedSql, or sets
 * StatusMessage when no table is selected. Tables therefore have to be loaded, with ConnectionId
 * and Schema set, before columns can be picked or SQL produced.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Constants;
using MelmeVel.Core.Enums;

namespace MelmeVel.App.ViewModels;

public sealed partial class QueryBuilderViewModel : ObservableObject
{
    private readonly IMetadataService _metadataService;

    [ObservableProperty]
    private Guid _connectionId;

    [ObservableProperty]
    private string _schema = null!;

    public ObservableCollection<QueryBuilderTable> Tables { get; } = new();
    public ObservableCollection<QueryBuilderJoin> Joins { get; } = new();

    [ObservableProperty]
    private string? _whereClause;

    [ObservableProperty]
    private int? _limitRowCount = AppConstants.DefaultQueryLimit;

    [ObservableProperty]
    private string _generatedSql = string.Empty;

    [ObservableProperty]
    private string? _statusMessage;

    public QueryBuilderViewModel(IMetadataService metadataService)
    {
        _metadataService = metadataService;
    }

    public async Task LoadTablesAsync()
    {
        // Returns without touching Tables when no connection or schema is set, so any earlier list
        // stays in place.
        if (ConnectionId == Guid.Empty || string.IsNullOrWhiteSpace(Schema))
            return;

        IReadOnlyList<MelmeVel.Core.Models.TableInfo> tables =
            await _metadataService.GetTablesAsync(ConnectionId, Schema).ConfigureAwait(true);

        // Cleared only after the await, so the old list stays visible while metadata loads; each
        // reload creates new QueryBuilderTable objects, which drops their selection and loaded
        // columns.
        Tables.Clear();
        foreach (var table in tables.OrderBy(t => t.Name))
            Tables.Add(new QueryBuilderTable(table.Name));
    }

    [RelayCommand]
    private async Task LoadColumnsAsync(QueryBuilderTable? table)
    {
        // ColumnsLoaded makes this a one-time fetch per table object; if the fetch throws, the
        // flag stays false and the next call tries again.
        if (table is null || table.ColumnsLoaded || string.IsNullOrWhiteSpace(Schema))
            return;

        MelmeVel.Core.Models.TableInfo details =
            await _metadataService.GetTableDetailsAsync(ConnectionId, Schema, table.Name).ConfigureAwait(true);

        table.Columns.Clear();
        // Columns keep database ordinal order, unlike tables, which are sorted by name.
        foreach (var col in details.Columns.OrderBy(c => c.OrdinalPosition))
            table.Columns.Add(new QueryBuilderColumn(col.Name));

        table.ColumnsLoaded = true;
    }

    [RelayCommand]
    private void AddJoin()
    {
        Joins.Add(new QueryBuilderJoin());
    }

    [RelayCommand]
    private void RemoveJoin(QueryBuilderJoin? join)
    {
        if (join is not null)
            Joins.Remove(join);
    }

    [RelayCommand]
    private void GenerateSql()
    {
        // Columns are collected from the selected tables only, so a ticked column on an unticked
        // table, which is not in the query, stays out of the SELECT list.
        List<string> selectedColumns = Tables
            .Where(t => t.IsSelected)
            .SelectMany(t => t.Columns.Where(c => c.IsSelected).Select(c => $"{t.Name}.{c.Name}"))
            .ToList();

        List<QueryBuilderTable> selectedTables = Tables.Where(t => t.IsSelected).ToList();
        // With no table selected there is no FROM target, so the output is cleared rather than
        // left holding partial SQL.
        if (selectedTables.Count == 0)
        {
            StatusMessage = "Select at least one table.";
            GeneratedSql = string.Empty;
            return;
        }

        StringBuilder sb = new();
        sb.Append("SELECT ");
        sb.Append(selectedColumns.Count > 0 ? string.Join(", ", selectedColumns) : "*");

        // Only the first selected table in Tables order, which LoadTablesAsync sorts by name, goes
        // in FROM; other selected tables appear only through joins whose RightTable names them.
        sb.Append("\nFROM ").Append(selectedTables[0].Name);

        foreach (QueryBuilderJoin join in Joins)
        {
            // A join with no right table is skipped entirely, whatever its other fields hold.
            if (string.IsNullOrWhiteSpace(join.RightTable))
                continue;

            sb.Append('\n').Append(JoinKeyword(join.JoinType)).Append(' ').Append(join.RightTable);

            // ON is written only when all three names are filled, otherwise the join is emitted
            // bare; for example orders.customer_id with customers.id gives "INNER JOIN customers
            // ON orders.customer_id = customers.id".
            if (!string.IsNullOrWhiteSpace(join.LeftTable)
                && !string.IsNullOrWhiteSpace(join.LeftColumn)
                && !string.IsNullOrWhiteSpace(join.RightColumn))
            {
                sb.Append(" ON ")
                  .Append(join.LeftTable).Append('.').Append(join.LeftColumn)
                  .Append(" = ")
                  .Append(join.RightTable).Append('.').Append(join.RightColumn);
            }
        }

        // The clause text is appended exactly as typed.
        if (!string.IsNullOrWhiteSpace(WhereClause))
            sb.Append("\nWHERE ").Append(WhereClause);

        // The pattern excludes null, zero and negative values, so any of them omits LIMIT; a value
        // of 100 gives "LIMIT 100".
        if (LimitRowCount is > 0)
            sb.Append("\nLIMIT ").Append(LimitRowCount);

        GeneratedSql = sb.ToString();
        StatusMessage = null;
    }

    /// <summary>
    /// Values outside the five listed members fall back to a plain JOIN.
    /// </summary>
    private static string JoinKeyword(JoinType joinType) => joinType switch
    {
        JoinType.Inner => "INNER JOIN",
        JoinType.Left => "LEFT JOIN",
        JoinType.Right => "RIGHT JOIN",
        JoinType.Full => "FULL OUTER JOIN",
        JoinType.Cross => "CROSS JOIN",
        _ => "JOIN"
    };
}

public sealed partial class QueryBuilderTable : ObservableObject
{
    public QueryBuilderTable(string name)
    {
        Name = name;
    }

    public string Name { get; }

    [ObservableProperty]
    private bool _isSelected;

    public ObservableCollection<QueryBuilderColumn> Columns { get; } = new();

    /// <summary>
    /// Set by LoadColumnsAsync once Columns is filled; it is a plain property, so it raises no
    /// change notification.
    /// </summary>
    public bool ColumnsLoaded { get; set; }
}

public sealed partial class QueryBuilderColumn : ObservableObject
{
    public QueryBuilderColumn(string name)
    {
        Name = name;
    }

    public string Name { get; }

    [ObservableProperty]
    private bool _isSelected;
}

public sealed partial class QueryBuilderJoin : ObservableObject
{
    [ObservableProperty]
    private string? _leftTable;

    [ObservableProperty]
    private string? _leftColumn;

    /// <summary>
    /// New joins start as INNER JOIN until the user picks another type.
    /// </summary>
    [ObservableProperty]
    private JoinType _joinType = JoinType.Inner;

    [ObservableProperty]
    private string? _rightTable;

    [ObservableProperty]
    private string? _rightColumn;
}
