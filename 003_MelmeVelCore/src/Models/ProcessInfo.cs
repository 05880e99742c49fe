using System.Linq;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// Represents a single thread from SHOW PROCESSLIST / performance_schema.threads,
/// enriched with engine-level instrumentation where available.
/// </summary>
public sealed class ProcessInfo
{
    /// <summary>
    /// Id is the thread id reported by the server.
    /// </summary>
    public long Id { get; set; }
    public string User { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string? Database { get; set; }
    public string Command { get; set; } = string.Empty;
    /// <summary>
    /// TimeSeconds is the elapsed time the server reports for the current command.
    /// </summary>
    public long TimeSeconds { get; set; }
    public string? State { get; set; }
    /// <summary>
    /// QueryText is null when the thread is not running a statement.
    /// </summary>
    public string? QueryText { get; set; }

    /// <summary>Classified lifecycle state for color-coded visualization.</summary>
    public ProcessState ClassifiedState { get; set; }

    /// <summary>Lock wait information where detectable.</summary>
    public bool IsBlocked { get; set; }
    /// <summary>
    /// BlockingProcessId is null unless a blocker was detected; it refers to another
    /// ProcessInfo.Id.
    /// </summary>
    public long? BlockingProcessId { get; set; }
    public long? RowsExamined { get; set; }
    /// <summary>
    /// RowsExamined and MemoryUsageBytes stay null when the instrumentation is not available.
    /// </summary>
    public long? MemoryUsageBytes { get; set; }
}
