/*
 * Input for IDataTransferService.TransferAsync: named tables copied from a source connection and
 * schema to a target, creating structure and copying data by default.
 */
namespace MelmeVel.Application.Dtos;

public sealed class TransferRequestDto
{
    public Guid SourceConnectionId { get; set; }

    public Guid TargetConnectionId { get; set; }

    public string SourceSchema { get; set; } = string.Empty;

    public IReadOnlyList<string> TableNames { get; set; } = Array.Empty<string>();

    public string TargetSchema { get; set; } = string.Empty;

    public bool CreateStructureIfMissing { get; set; } = true;

    public bool CopyData { get; set; } = true;

    /// <summary>
    /// Defaults to 1000, twice the 500 used by the export and import DTOs.
    /// </summary>
    public int BatchSize { get; set; } = 1000;

    public bool StopOnFirstError { get; set; } = true;

    public bool TruncateDestinationFirst { get; set; }
}
