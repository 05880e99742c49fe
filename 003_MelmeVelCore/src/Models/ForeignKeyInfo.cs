/*
 * Carries one foreign key constraint as plain settable properties, with no validation or logic.
 */
using System;
using System.Collections.Generic;

namespace MelmeVel.Core.Models;

/// <summary>
/// Describes a referential integrity constraint declared on a table.
/// </summary>
public sealed class ForeignKeyInfo
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Both column lists start as empty arrays rather than null.
    /// </summary>
    public IReadOnlyList<string> Columns { get; set; } = Array.Empty<string>();
    public string ReferencedSchema { get; set; } = string.Empty;
    public string ReferencedTable { get; set; } = string.Empty;
    public IReadOnlyList<string> ReferencedColumns { get; set; } = Array.Empty<string>();
    /// <summary>
    /// OnUpdate and OnDelete start as the string RESTRICT until assigned.
    /// </summary>
    public string OnUpdate { get; set; } = "RESTRICT";
    public string OnDelete { get; set; } = "RESTRICT";
}
