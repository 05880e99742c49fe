/*
 * Holds one table's row-level comparison outcome as counters, match keys and an optional script,
 * with no logic of its own.
 */
using System;
using System.Collections.Generic;

namespace MelmeVel.Core.Models;

/// <summary>
/// Difference summary for a single table's row data across two connections.
/// </summary>
public sealed class DataCompareResult
{
    public string Schema { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public long RowsOnlyInSource { get; set; }
    public long RowsOnlyInTarget { get; set; }
    public long RowsDifferent { get; set; }
    public long RowsIdentical { get; set; }
    public IReadOnlyList<string> KeyColumns { get; set; } = Array.Empty<string>();
    public string? SynchronizationScript { get; set; }
    /// <summary>
    /// Defaults to the UTC time the object was constructed unless a caller assigns it.
    /// </summary>
    public DateTime ComparedAtUtc { get; set; } = DateTime.UtcNow;
}
