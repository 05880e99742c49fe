/*
 * Compares schemas across two connections into a SchemaDiff, compares one table's data, and
 * applies a synchronization script to a target connection.
 */
using MelmeVel.Application.Dtos;
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface ISchemaComparisonService
{
    Task<SchemaDiff> CompareAsync(SchemaCompareRequestDto request, CancellationToken cancellationToken = default);

    Task<DataCompareResult> CompareDataAsync(Guid sourceConnectionId, string sourceSchema, Guid targetConnectionId, string targetSchema, string tableName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the script as a plain string together with only the target connection id.
    /// </summary>
    Task ApplySynchronizationScriptAsync(Guid targetConnectionId, string script, CancellationToken cancellationToken = default);
}
