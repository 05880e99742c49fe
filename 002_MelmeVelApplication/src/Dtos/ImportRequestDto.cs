/*
 * Options for importing into one table through IImportService.ImportAsync; the defaults read
 * comma-delimited UTF-8 CSV with a header row, in batches of 500, stopping at the first error.
 */
using MelmeVel.Core.Enums;

namespace MelmeVel.Application.Dtos;

public sealed class ImportRequestDto
{
    public Guid ConnectionId { get; set; }

    public string Schema { get; set; } = string.Empty;

    public string TableName { get; set; } = string.Empty;

    public string SourcePath { get; set; } = string.Empty;

    public ExportFormat Format { get; set; } = ExportFormat.Csv;

    public bool HasHeaderRow { get; set; } = true;

    public string FieldDelimiter { get; set; } = ",";

    public string Encoding { get; set; } = "utf-8";

    /// <summary>
    /// Each instance starts with its own empty dictionary, so requests never share mappings.
    /// </summary>
    public Dictionary<string, string> ColumnMappings { get; set; } = new();

    public int BatchSize { get; set; } = 500;

    public bool StopOnFirstError { get; set; } = true;

    public bool UpsertOnDuplicateKey { get; set; }

    public bool TruncateBeforeImport { get; set; }
}
