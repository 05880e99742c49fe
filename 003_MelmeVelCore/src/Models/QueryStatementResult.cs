/*
 * Records one statement's outcome in a batch: an optional result set with rows, counts, timing,
 * and error or warning details.
 */
using System;
using System.Collections.Generic;

namespace MelmeVel.Core.Models;

/// <summary>
/// Result of a single SQL statement within a larger batch.
/// </summary>
public sealed class QueryStatementResult
{
    public string SqlText { get; set; } = string.Empty;
    public bool HasResultSet { get; set; }
    public IReadOnlyList<string> ColumnNames { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> ColumnTypes { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Each row is an object array whose entries may be null; every collection here starts empty,
    /// not null.
    /// </summary>
    public IReadOnlyList<object?[]> Rows { get; set; } = Array.Empty<object?[]>();
    public long AffectedRows { get; set; }
    public long? LastInsertId { get; set; }
    public TimeSpan Duration { get; set; }
    /// <summary>
    /// Defaults to true, so a failure has to be set explicitly.
    /// </summary>
    public bool IsSuccess { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public int? ErrorCode { get; set; }
    public IReadOnlyList<QueryWarning> Warnings { get; set; } = Array.Empty<QueryWarning>();
}
