using System;
using System.Collections.Generic;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// Difference for a single object (table, column, index, routine) between source and target.
/// </summary>
public sealed class SchemaObjectDiff
{
    public ObjectType ObjectType { get; set; } = ObjectType.Table;
    public string ObjectName { get; set; } = string.Empty;
    public string Schema { get; set; } = string.Empty;
    /// <summary>
    /// ChangeType says how the object differs between source and target.
    /// </summary>
    public DiffChangeType ChangeType { get; set; }
    public IReadOnlyList<string> DetailedChanges { get; set; } = Array.Empty<string>();
    /// <summary>
    /// The definitions are null when the object is absent on that side.
    /// </summary>
    public string? SourceDefinition { get; set; }
    public string? TargetDefinition { get; set; }
    /// <summary>
    /// AlterScript holds the per-object change script, when one exists.
    /// </summary>
    public string? AlterScript { get; set; }
}
