using System;
using System.Collections.Generic;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// Represents an index (PRIMARY, UNIQUE, or standard) defined on a table.
/// </summary>
public sealed class IndexInfo
{
    /// <summary>
    /// Name is empty until populated.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public IReadOnlyList<IndexColumnInfo> Columns { get; set; } = Array.Empty<IndexColumnInfo>();
    public IndexType IndexType { get; set; }
    /// <summary>
    /// IsUnique and IsPrimaryKey are independent flags; nothing here keeps them consistent with
    /// IndexType.
    /// </summary>
    public bool IsUnique { get; set; }
    public bool IsPrimaryKey { get; set; }
    /// <summary>
    /// Indexes default to visible.
    /// </summary>
    public bool IsVisible { get; set; } = true;
    public string? Comment { get; set; }
    /// <summary>
    /// Cardinality is null when no statistic is available.
    /// </summary>
    public long? Cardinality { get; set; }
}
