using System.Text;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Security;
using MelmeVel.Infrastructure.Connections;
using MiniExcelLibs;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Writes tables, or the rows of a query run as given, to a file. SQL holds every table in one
/// file and Xlsx one sheet per table; in the other formats a second table goes to a file of its own
/// beside the destination (name_table.ext). Progress reports the running count of rows written.
/// </summary>
public sealed class ExportService : IExportService
{
    /// <summary>The name a custom query's rows go under (INSERT target, sheet, XML table attribute).</summary>
    private const string QuerySourceName = "query_result";

    private const int ProgressStep = 1000;

    private readonly MySqlConnectionFactory _factory;

    static ExportService() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public ExportService(MySqlConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task ExportAsync(ExportRequestDto request, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.DestinationPath))
        {
            throw new ArgumentException("No destination file was given.", nameof(request));
        }

        var sources = string.IsNullOrWhiteSpace(request.CustomQuery)
            ? request.TableNames.Select(t => (Name: t, Sql: "SELECT * FROM " + SqlIdentifierEscaper.EscapeQualifiedName(request.Schema, t), IsTable: true)).ToList()
            : [(QuerySourceName, request.CustomQuery, false)];
        if (sources.Count == 0)
        {
            throw new ArgumentException("Choose at least one table or give a query.", nameof(request));
        }

        await using var db = await _factory.OpenAsync(request.ConnectionId, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(request.Schema))
        {
            await db.ChangeDatabaseAsync(request.Schema, cancellationToken).ConfigureAwait(false);
        }

        var rows = new RowCounter(progress);
        if (request.Format == ExportFormat.Xlsx)
        {
            var sheets = sources.ToDictionary(s => SheetName(s.Name), s => (object)ReadDictionaries(db, s.Sql, rows, cancellationToken));
            await MiniExcel.SaveAsAsync(request.DestinationPath, sheets, overwriteFile: true, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        else if (request.Format == ExportFormat.Sql)
        {
            await using var output = OpenText(request.DestinationPath, request.Encoding);
            var writer = new SqlExportWriter(output, request.RowsPerInsertBatch) { AddDrop = request.AddDropStatements };
            await output.WriteAsync("SET NAMES utf8mb4;\nSET FOREIGN_KEY_CHECKS = 0;\n".AsMemory(), cancellationToken).ConfigureAwait(false);
            foreach (var source in sources)
            {
                writer.CreateStatement = request.IncludeStructure && source.IsTable
                    ? (await db.ReadListAsync("SHOW CREATE TABLE " + SqlIdentifierEscaper.EscapeIdentifier(source.Name), r => r.Text("Create Table"),
                        cancellationToken).ConfigureAwait(false))[0]
                    : null;
                if (request.IncludeData)
                {
                    await WriteRowsAsync(db, source.Sql, source.Name, writer, rows, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    writer.Begin(source.Name, []);
                }
            }

            await output.WriteAsync("SET FOREIGN_KEY_CHECKS = 1;\n".AsMemory(), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            foreach (var source in sources)
            {
                var path = sources.Count == 1 ? request.DestinationPath : SiblingPath(request.DestinationPath, source.Name);
                await using var output = OpenText(path, request.Encoding);
                ExportFormatWriter writer = request.Format switch
                {
                    ExportFormat.Csv => new DelimitedExportWriter(output, request.FieldDelimiter, request.IncludeHeaderRow),
                    ExportFormat.Tsv => new DelimitedExportWriter(output, "\t", request.IncludeHeaderRow),
                    ExportFormat.Json => new JsonExportWriter(output),
                    ExportFormat.Xml => new XmlExportWriter(output),
                    ExportFormat.Html => new HtmlExportWriter(output),
                    ExportFormat.Markdown => new MarkdownExportWriter(output),
                    _ => throw new NotSupportedException($"Export to {request.Format} is not supported.")
                };
                await WriteRowsAsync(db, source.Sql, source.Name, writer, rows, cancellationToken).ConfigureAwait(false);
            }
        }

        rows.Finish();
    }

    private static async Task WriteRowsAsync(MySqlConnection db, string sql, string source, ExportFormatWriter writer, RowCounter rows, CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand(sql, db) { CommandTimeout = 0 };
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        writer.Begin(source, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList());
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            writer.Row(reader.ReadRow());
            rows.Add();
        }

        writer.End();
    }

    /// <summary>
    /// Rows for a sheet, read when MiniExcel writes that sheet (one reader open at a time). Repeated
    /// column names get a suffix (id, id_1); binary and other values that are not numbers, dates or
    /// text are written as text.
    /// </summary>
    private static IEnumerable<IDictionary<string, object?>> ReadDictionaries(MySqlConnection db, string sql, RowCounter rows, CancellationToken cancellationToken)
    {
        using var command = new MySqlCommand(sql, db) { CommandTimeout = 0 };
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var name = reader.GetName(i);
            for (var suffix = 1; names.Contains(name); suffix++)
            {
                name = reader.GetName(i) + "_" + suffix;
            }

            names.Add(name);
        }

        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var values = reader.ReadRow();
            var row = new Dictionary<string, object?>(names.Count);
            for (var i = 0; i < names.Count; i++)
            {
                row[names[i]] = values[i] is null or string or bool or DateTime || ExportFormatWriter.IsNumber(values[i])
                    ? values[i]
                    : ExportFormatWriter.Text(values[i]);
            }

            rows.Add();
            yield return row;
        }
    }

    private static StreamWriter OpenText(string path, string encoding) =>
        new(path, append: false, encoding.Equals("utf-8", StringComparison.OrdinalIgnoreCase) || encoding.Equals("utf8", StringComparison.OrdinalIgnoreCase)
            ? new UTF8Encoding(false)
            : Encoding.GetEncoding(encoding));

    private static string SiblingPath(string destination, string source)
    {
        var safe = string.Concat(source.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(Path.GetDirectoryName(destination) ?? string.Empty,
            Path.GetFileNameWithoutExtension(destination) + "_" + safe + Path.GetExtension(destination));
    }

    /// <summary>Excel sheet names: at most 31 characters, none of : \ / ? * [ ].</summary>
    private static string SheetName(string source)
    {
        var name = string.Concat(source.Select(c => ":\\/?*[]".Contains(c) ? '_' : c));
        return name.Length > 31 ? name[..31] : name;
    }

    /// <summary>Counts written rows and reports every ProgressStep rows and at the end.</summary>
    private sealed class RowCounter(IProgress<long>? progress)
    {
        private long _count;

        public void Add()
        {
            if (++_count % ProgressStep == 0)
            {
                progress?.Report(_count);
            }
        }

        public void Finish() => progress?.Report(_count);
    }
}
