/*
 * Holds the outcome of one statement: column names with one object array per row, the affected-row
 * count, an optional last insert id, duration, warnings and error.
 */
namespace MelmeVel.Application.Dtos;

public sealed class QueryStatementResultDto
{
    public string SqlText { get; set; } = string.Empty;

    public IReadOnlyList<string> ColumnNames { get; set; } = Array.Empty<string>();

    public IReadOnlyList<object?[]> Rows { get; set; } = Array.Empty<object?[]>();

    public long AffectedRows { get; set; }

    public long? LastInsertId { get; set; }

    public TimeSpan Duration { get; set; }

    /// <summary>
    /// Starts as true, so a result counts as successful unless its producer sets it to false.
    /// </summary>
    public bool IsSuccess { get; set; } = true;

    public string? ErrorMessage { get; set; }

    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
}
