/*
 * Result of IQueryService.ExecuteAsync or ExplainAsync: per-statement results plus overall
 * success, total duration and an error message.
 */
namespace MelmeVel.Application.Dtos;

public sealed class QueryExecutionResultDto
{
    public IReadOnlyList<QueryStatementResultDto> Statements { get; set; } = Array.Empty<QueryStatementResultDto>();

    public bool IsSuccess { get; set; }

    public TimeSpan TotalDuration { get; set; }

    public string? ErrorMessage { get; set; }
}
