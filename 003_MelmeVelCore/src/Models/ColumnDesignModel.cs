using System;
using System.Collections.Generic;

namespace MelmeVel.Core.Models;

/// <summary>
/// Editable column definition used by the Table Designer grid, with extra
/// editor state (original name, new-column flag, ordinal position).
/// </summary>
public sealed class ColumnDesignModel
{
    /// <summary>
    /// Name is the current name; if it differs from OriginalName, the column was renamed.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// DataType defaults to VARCHAR; MySqlDataTypes decides whether Length, Precision/Scale or
    /// EnumValues apply.
    /// </summary>
    public string DataType { get; set; } = "VARCHAR";
    public int? Length { get; set; }
    public int? Precision { get; set; }
    public int? Scale { get; set; }
    public bool IsUnsigned { get; set; }
    public bool IsAutoIncrement { get; set; }
    /// <summary>
    /// New columns start nullable.
    /// </summary>
    public bool IsNullable { get; set; } = true;
    public bool IsPrimaryKey { get; set; }
    public string? DefaultValue { get; set; }
    /// <summary>
    /// When true, DefaultValue is an expression rather than a literal.
    /// </summary>
    public bool IsDefaultExpression { get; set; }
    /// <summary>
    /// A non-null GenerationExpression makes the column generated; IsStoredGenerated picks stored
    /// over virtual.
    /// </summary>
    public string? GenerationExpression { get; set; }
    public bool IsStoredGenerated { get; set; }
    public string? CharacterSet { get; set; }
    public string? Collation { get; set; }

    /// <summary>Enum/SET member list.</summary>
    public List<string> EnumValues { get; set; } = new();
    public string? Comment { get; set; }

    /// <summary>Original name captured on load.</summary>
    public string? OriginalName { get; set; }
    /// <summary>
    /// IsNew columns have no OriginalName to rename from.
    /// </summary>
    public bool IsNew { get; set; }
    public int OrdinalPosition { get; set; }
}
