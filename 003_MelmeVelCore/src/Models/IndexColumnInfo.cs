namespace MelmeVel.Core.Models;

/// <summary>
/// Describes a column participating in an index with its ordering
/// and prefix length (used for long VARCHAR/TEXT indexes).
/// </summary>
public sealed class IndexColumnInfo
{
    /// <summary>
    /// ColumnName is empty until populated.
    /// </summary>
    public string ColumnName { get; set; } = string.Empty;
    /// <summary>
    /// SequenceInIndex gives the column's position within the index key.
    /// </summary>
    public int SequenceInIndex { get; set; }
    public bool IsDescending { get; set; }

    /// <summary>Prefix length in characters; null means entire column.</summary>
    public int? SubPartLength { get; set; }
}
