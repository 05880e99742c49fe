using System;
using System.Collections.Generic;
using System.Linq;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// Aggregated structural difference between two connections or two snapshots.
/// </summary>
public sealed class SchemaDiff
{
    /// <summary>
    /// Labels identify the two sides being compared.
    /// </summary>
    public string SourceLabel { get; set; } = string.Empty;
    public string TargetLabel { get; set; } = string.Empty;
    public IReadOnlyList<SchemaObjectDiff> ObjectDiffs { get; set; } = Array.Empty<SchemaObjectDiff>();

    /// <summary>
    /// Synchronization script derived from <see cref="ObjectDiffs"/>.
    /// </summary>
    public string? SynchronizationScript { get; set; }
    /// <summary>
    /// ChangedObjectCount is recomputed on every read and counts every diff except Unchanged.
    /// </summary>
    public int ChangedObjectCount =>
        ObjectDiffs.Count(d => d.ChangeType != DiffChangeType.Unchanged);
    /// <summary>
    /// ComparedAtUtc defaults to construction time, in UTC.
    /// </summary>
    public DateTime ComparedAtUtc { get; set; } = DateTime.UtcNow;
}
