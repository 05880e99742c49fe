using MelmeVel.Application.Dtos;

namespace MelmeVel.Application.Interfaces;

public interface IQueryService
{
    Task<QueryExecutionResultDto> ExecuteAsync(QueryRequestDto request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels the query running on that connection.
    /// </summary>
    Task CancelRunningQueryAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs EXPLAIN for the first statement, in <paramref name="database"/> when one is given.
    /// </summary>
    Task<QueryExecutionResultDto> ExplainAsync(Guid connectionId, string sqlText, string? database = null, CancellationToken cancellationToken = default);
}
