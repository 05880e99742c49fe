/*
 * Editable row models that turn index and foreign-key metadata into comma-separated text fields
 * and back. A row is built from a model by its From method, edited through observable properties
 * that raise change notifications, and turned into a new model by its To method. Column order in
 * the text sets column order in the result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels;

public sealed partial class IndexEditRow : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _columnsCsv = string.Empty;
    [ObservableProperty] private bool _isUnique;
    [ObservableProperty] private IndexType _indexType;

    /// <summary>
    /// Columns are sorted by SequenceInIndex before joining, so the text lists them in index order.
    /// </summary>
    public static IndexEditRow FromIndexInfo(IndexInfo info) => new()
    {
        Name = info.Name,
        ColumnsCsv = string.Join(", ", info.Columns.OrderBy(c => c.SequenceInIndex).Select(c => c.ColumnName)),
        IsUnique = info.IsUnique,
        IndexType = info.IndexType
    };

    /// <summary>
    /// Sequence numbers come from text position, starting at 1. Blank entries are dropped first, so
    /// "a, ,b" gives a as 1 and b as 2.
    /// </summary>
    public IndexInfo ToIndexInfo() => new()
    {
        Name = Name.Trim(),
        IsUnique = IsUnique,
        IndexType = IndexType,
        Columns = ColumnsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select((c, i) => new IndexColumnInfo { ColumnName = c, SequenceInIndex = i + 1 })
            .ToList()
    };
}

public sealed partial class ForeignKeyEditRow : ObservableObject
{
    /// <summary>
    /// These are the choices offered for OnDelete and OnUpdate. ToForeignKeyInfo copies whatever
    /// string is set without checking it against this list.
    /// </summary>
    public static string[] ReferentialActions { get; } = ["RESTRICT", "CASCADE", "SET NULL", "NO ACTION"];

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _columnsCsv = string.Empty;
    [ObservableProperty] private string _referencedTable = string.Empty;
    [ObservableProperty] private string _referencedColumnsCsv = string.Empty;
    [ObservableProperty] private string _onDelete = "RESTRICT";
    [ObservableProperty] private string _onUpdate = "RESTRICT";

    public static ForeignKeyEditRow FromForeignKeyInfo(ForeignKeyInfo info) => new()
    {
        Name = info.Name,
        ColumnsCsv = string.Join(", ", info.Columns),
        ReferencedTable = info.ReferencedTable,
        ReferencedColumnsCsv = string.Join(", ", info.ReferencedColumns),
        OnDelete = info.OnDelete,
        OnUpdate = info.OnUpdate
    };

    /// <summary>
    /// Both column lists are split and trimmed the same way as index columns. OnDelete and OnUpdate
    /// pass through untrimmed.
    /// </summary>
    public ForeignKeyInfo ToForeignKeyInfo() => new()
    {
        Name = Name.Trim(),
        Columns = ColumnsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        ReferencedTable = ReferencedTable.Trim(),
        ReferencedColumns = ReferencedColumnsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        OnDelete = OnDelete,
        OnUpdate = OnUpdate
    };
}
