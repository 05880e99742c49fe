/*
 * Input for IQueryService.ExecuteAsync; MaxRows defaults to AppConstants.DefaultQueryLimit, and by
 * default execution stops at the first error.
 */
using MelmeVel.Core.Constants;

namespace MelmeVel.Application.Dtos;

public sealed class QueryRequestDto
{
    public Guid ConnectionId { get; set; }

    public string? Database { get; set; }

    public string SqlText { get; set; } = string.Empty;

    /// <summary>
    /// No initializer, so TimeoutSeconds starts at 0.
    /// </summary>
    public int TimeoutSeconds { get; set; }

    public int MaxRows { get; set; } = AppConstants.DefaultQueryLimit;

    public bool StopOnFirstError { get; set; } = true;

    public bool UseExplicitTransaction { get; set; }
}
