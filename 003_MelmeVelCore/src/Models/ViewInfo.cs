using System;
using System.Collections.Generic;

namespace MelmeVel.Core.Models;

/// <summary>
/// Details of a database view (virtual table defined by a SELECT).
/// </summary>
public sealed class ViewInfo
{
    public string Schema { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Definition { get; set; } = string.Empty;

    /// <summary>NONE / LOCAL / CASCADED.</summary>
    public string CheckOption { get; set; } = "NONE";
    /// <summary>
    /// SqlSecurity defaults to DEFINER.
    /// </summary>
    public string SqlSecurity { get; set; } = "DEFINER";
    public string? Definer { get; set; }
    /// <summary>
    /// IsUpdatable is stored as reported, not derived here.
    /// </summary>
    public bool IsUpdatable { get; set; }
    public IReadOnlyList<ColumnInfo> Columns { get; set; } = Array.Empty<ColumnInfo>();
    /// <summary>
    /// CharacterSetClient and CollationConnection are the session settings recorded with the view.
    /// </summary>
    public string? CharacterSetClient { get; set; }
    public string? CollationConnection { get; set; }
}
