using System.Collections.Generic;

namespace MelmeVel.Core.Models;

/// <summary>
/// A whole table as the Table Designer edits it. OriginalName is null for a new table; the
/// Removed* lists name what the user deleted from the original design.
/// </summary>
public sealed class TableDesignModel
{
    public string Schema { get; set; } = string.Empty;
    public string? OriginalName { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Engine { get; set; }
    public string CharacterSet { get; set; } = string.Empty;
    public string? Collation { get; set; }
    public string? Comment { get; set; }
    public bool IsNewTable { get; set; }
    public List<ColumnDesignModel> Columns { get; set; } = new();
    public List<IndexInfo> Indexes { get; set; } = new();
    public List<ForeignKeyInfo> ForeignKeys { get; set; } = new();
    public List<string> RemovedColumnNames { get; set; } = new();
    public List<string> RemovedIndexNames { get; set; } = new();
    public List<string> RemovedForeignKeyNames { get; set; } = new();
}
