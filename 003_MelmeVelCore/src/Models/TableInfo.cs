/*
 * Describes a table or view with its columns, indexes, foreign keys, engine attributes and sizes;
 * nullable fields stay null until assigned.
 */
using System;
using System.Collections.Generic;

namespace MelmeVel.Core.Models;

/// <summary>
/// Represents a table (or view) with its full structural definition,
/// including columns, indexes, foreign keys, and engine attributes.
/// </summary>
public sealed class TableInfo
{
    public string Schema { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Columns, Indexes and ForeignKeys start as empty arrays, so a freshly constructed instance
    /// can be enumerated without null checks.
    /// </summary>
    public IReadOnlyList<ColumnInfo> Columns { get; set; } = Array.Empty<ColumnInfo>();
    public IReadOnlyList<IndexInfo> Indexes { get; set; } = Array.Empty<IndexInfo>();
    public IReadOnlyList<ForeignKeyInfo> ForeignKeys { get; set; } = Array.Empty<ForeignKeyInfo>();
    public string? Engine { get; set; }
    public string? RowFormat { get; set; }
    public string? CharacterSet { get; set; }
    public string? Collation { get; set; }
    /// <summary>
    /// Row count and byte sizes are nullable longs and start null.
    /// </summary>
    public long? EstimatedRowCount { get; set; }
    public long? DataLengthBytes { get; set; }
    public long? IndexLengthBytes { get; set; }
    public long? DataFreeBytes { get; set; }
    public long? AutoIncrementNext { get; set; }
    public string? Comment { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? LastCheckedAt { get; set; }
    public string? PartitionExpression { get; set; }
    /// <summary>
    /// One type serves both tables and views; IsView tells them apart and starts false.
    /// </summary>
    public bool IsView { get; set; }
    public bool IsSystemVersioned { get; set; }
}
