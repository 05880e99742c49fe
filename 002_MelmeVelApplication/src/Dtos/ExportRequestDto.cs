/*
 * Options for one run of IExportService.ExportAsync; the defaults give comma-delimited UTF-8
 * output with a header row, structure and data.
 */
using MelmeVel.Core.Enums;

namespace MelmeVel.Application.Dtos;

public sealed class ExportRequestDto
{
    public Guid ConnectionId { get; set; }

    /// <summary>
    /// No initializer, so Format is the enum's zero value until set.
    /// </summary>
    public ExportFormat Format { get; set; }

    public string Schema { get; set; } = string.Empty;

    public IReadOnlyList<string> TableNames { get; set; } = Array.Empty<string>();

    public string? CustomQuery { get; set; }

    public string DestinationPath { get; set; } = string.Empty;

    public bool IncludeStructure { get; set; } = true;

    public bool IncludeData { get; set; } = true;

    /// <summary>
    /// Off by default, whereas BackupRequestDto.AddDropStatements defaults to true.
    /// </summary>
    public bool AddDropStatements { get; set; }

    public string FieldDelimiter { get; set; } = ",";

    public bool IncludeHeaderRow { get; set; } = true;

    public string Encoding { get; set; } = "utf-8";

    public int RowsPerInsertBatch { get; set; } = 500;
}
