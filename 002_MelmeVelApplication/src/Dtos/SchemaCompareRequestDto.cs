/*
 * Input for ISchemaComparisonService.CompareAsync: a source and a target connection and schema,
 * with every object kind compared by default.
 */
namespace MelmeVel.Application.Dtos;

public sealed class SchemaCompareRequestDto
{
    public Guid SourceConnectionId { get; set; }

    public Guid TargetConnectionId { get; set; }

    public string SourceSchema { get; set; } = string.Empty;

    public string TargetSchema { get; set; } = string.Empty;

    public bool CompareTables { get; set; } = true;

    public bool CompareViews { get; set; } = true;

    public bool CompareRoutines { get; set; } = true;

    public bool CompareTriggers { get; set; } = true;

    public bool CompareEvents { get; set; } = true;

    /// <summary>
    /// Starts as an empty array, not null.
    /// </summary>
    public IReadOnlyList<string> TableNameFilter { get; set; } = Array.Empty<string>();
}
