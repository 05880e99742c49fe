using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

/// <summary>
/// Changes follow a fixed order: load the design, edit a copy as the proposed model, then analyze
/// risk and preview the script before applying.
/// </summary>
public interface ITableDesignerService
{
    /// <summary>
    /// Returns null when the table cannot be loaded, so callers must check before editing. A null
    /// tableName gives an empty design for a new table.
    /// </summary>
    Task<TableDesignModel?> LoadDesignAsync(Guid connectionId, string schema, string? tableName, CancellationToken cancellationToken = default);

    Task<AlterRiskAnalysis> AnalyzeRiskAsync(TableDesignModel? original, TableDesignModel proposed, CancellationToken cancellationToken = default);

    Task<string> GenerateScriptAsync(TableDesignModel? original, TableDesignModel proposed, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the original design as well as the proposed one, so the change is worked out from the
    /// difference between them.
    /// </summary>
    Task ApplyDesignAsync(Guid connectionId, TableDesignModel? original, TableDesignModel proposed, CancellationToken cancellationToken = default);
}
