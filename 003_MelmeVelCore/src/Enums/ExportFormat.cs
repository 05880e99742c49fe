/*
 * Lists eight export output formats; Sql is the zero default value.
 */
namespace MelmeVel.Core.Enums;

public enum ExportFormat
{
    Sql,
    Csv,
    Tsv,
    Json,
    Xml,
    Xlsx,
    Html,
    Markdown
}
