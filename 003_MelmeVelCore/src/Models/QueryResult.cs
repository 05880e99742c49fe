using System;
using System.Collections.Generic;

namespace MelmeVel.Core.Models;

/// <summary>
/// Aggregated outcome of executing one or more SQL statements.
/// Supports multi-statement scripts, each producing its own result set.
/// </summary>
public sealed class QueryResult
{
    /// <summary>
    /// The full script as submitted; each QueryStatementResult keeps its own statement text.
    /// </summary>
    public string SqlText { get; set; } = string.Empty;
    public IReadOnlyList<QueryStatementResult> Statements { get; set; } = Array.Empty<QueryStatementResult>();
    public TimeSpan TotalDuration { get; set; }
    /// <summary>
    /// IsSuccess defaults to true, so a failure has to be set explicitly.
    /// </summary>
    public bool IsSuccess { get; set; } = true;
    /// <summary>
    /// ExecutedAtUtc defaults to the moment the object is constructed, in UTC.
    /// </summary>
    public DateTime ExecutedAtUtc { get; set; } = DateTime.UtcNow;
}
