using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Xml;
using MelmeVel.Core.Security;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Writes one exported result (a table or a query's rows) to a text file in one format: Begin with
/// the column names, Row for each row, End after the last.
/// </summary>
internal abstract class ExportFormatWriter
{
    protected ExportFormatWriter(TextWriter output)
    {
        Output = output;
    }

    protected TextWriter Output { get; }

    public abstract void Begin(string source, IReadOnlyList<string> columns);

    public abstract void Row(object?[] values);

    public virtual void End()
    {
    }

    /// <summary>Numbers, which JSON and SQL write bare.</summary>
    public static bool IsNumber(object? value) =>
        value is decimal or double or float or long or int or short or sbyte or ulong or uint or ushort or byte;

    /// <summary>A value as plain text: invariant numbers, ISO-like dates, binary as 0x hex, null as empty.</summary>
    public static string Text(object? value) => value switch
    {
        null => string.Empty,
        DateTime d => d.ToString(d.Ticks % TimeSpan.TicksPerSecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
        TimeSpan t => (t < TimeSpan.Zero ? "-" : string.Empty) + t.Duration().Days.ToString(CultureInfo.InvariantCulture) + " "
            + t.Duration().ToString(@"hh\:mm\:ss\.ffffff", CultureInfo.InvariantCulture),
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };
}

/// <summary>CSV (and TSV with a tab): a field holding the delimiter, a quote or a line break is quoted.</summary>
internal sealed class DelimitedExportWriter(TextWriter output, string delimiter, bool header) : ExportFormatWriter(output)
{
    public override void Begin(string source, IReadOnlyList<string> columns)
    {
        if (header)
        {
            Line(columns);
        }
    }

    public override void Row(object?[] values) => Line(values.Select(Text));

    private void Line(IEnumerable<string> fields) => Output.Write(string.Join(delimiter, fields.Select(Quote)) + "\r\n");

    private string Quote(string field) =>
        field.Contains(delimiter, StringComparison.Ordinal) || field.AsSpan().IndexOfAny('"', '\r', '\n') >= 0
            ? "\"" + field.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : field;
}

/// <summary>A JSON array with one object per row.</summary>
internal sealed class JsonExportWriter(TextWriter output) : ExportFormatWriter(output)
{
    private string[] _names = [];
    private bool _first = true;

    public override void Begin(string source, IReadOnlyList<string> columns)
    {
        _names = columns.Select(c => JsonSerializer.Serialize(c)).ToArray();
        Output.Write('[');
    }

    public override void Row(object?[] values)
    {
        Output.Write(_first ? "\n  {" : ",\n  {");
        _first = false;
        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i] is null or string or bool or byte[] or DateTime || IsNumber(values[i]) ? values[i] : Text(values[i]);
            Output.Write((i > 0 ? ", " : string.Empty) + _names[i] + ": " + JsonSerializer.Serialize(value));
        }

        Output.Write('}');
    }

    public override void End() => Output.Write(_first ? "]\n" : "\n]\n");
}

/// <summary>&lt;rows table="…"&gt; with a &lt;row&gt; per row and an element per column; a null value has no element.</summary>
internal sealed class XmlExportWriter(TextWriter output) : ExportFormatWriter(output)
{
    private readonly XmlWriter _xml = XmlWriter.Create(output, new XmlWriterSettings { Indent = true, CloseOutput = false });
    private string[] _names = [];

    public override void Begin(string source, IReadOnlyList<string> columns)
    {
        _names = columns.Select(XmlConvert.EncodeLocalName).ToArray()!;
        _xml.WriteStartDocument();
        _xml.WriteStartElement("rows");
        _xml.WriteAttributeString("table", source);
    }

    public override void Row(object?[] values)
    {
        _xml.WriteStartElement("row");
        for (var i = 0; i < values.Length; i++)
        {
            if (values[i] is not null)
            {
                _xml.WriteElementString(_names[i], Text(values[i]));
            }
        }

        _xml.WriteEndElement();
    }

    public override void End()
    {
        _xml.WriteEndDocument();
        _xml.Dispose();
    }
}

/// <summary>A small HTML page holding one table.</summary>
internal sealed class HtmlExportWriter(TextWriter output) : ExportFormatWriter(output)
{
    public override void Begin(string source, IReadOnlyList<string> columns)
    {
        var title = WebUtility.HtmlEncode(source);
        Output.Write($"<!DOCTYPE html>\n<html>\n<head><meta charset=\"{Output.Encoding.WebName}\"><title>{title}</title></head>\n<body>\n<table border=\"1\">\n<thead><tr>");
        Output.Write(string.Concat(columns.Select(c => "<th>" + WebUtility.HtmlEncode(c) + "</th>")));
        Output.Write("</tr></thead>\n<tbody>\n");
    }

    public override void Row(object?[] values) =>
        Output.Write("<tr>" + string.Concat(values.Select(v => "<td>" + WebUtility.HtmlEncode(Text(v)) + "</td>")) + "</tr>\n");

    public override void End() => Output.Write("</tbody>\n</table>\n</body>\n</html>\n");
}

/// <summary>A Markdown table; a pipe in a value is escaped and a line break becomes &lt;br&gt;.</summary>
internal sealed class MarkdownExportWriter(TextWriter output) : ExportFormatWriter(output)
{
    public override void Begin(string source, IReadOnlyList<string> columns)
    {
        Line(columns);
        Line(columns.Select(_ => "---"));
    }

    public override void Row(object?[] values) => Line(values.Select(Text));

    private void Line(IEnumerable<string> cells) =>
        Output.Write("| " + string.Join(" | ", cells.Select(c => c.Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\r\n", "<br>", StringComparison.Ordinal).Replace("\n", "<br>", StringComparison.Ordinal))) + " |\n");
}

/// <summary>
/// INSERT statements of RowsPerInsertBatch rows each, after the table's CREATE (and DROP) when asked.
/// </summary>
internal sealed class SqlExportWriter(TextWriter output, int rowsPerBatch) : ExportFormatWriter(output)
{
    private readonly List<string> _batch = [];
    private string _insert = string.Empty;

    /// <summary>Set before Begin: the CREATE statement to write, and whether a DROP goes first.</summary>
    public string? CreateStatement { get; set; }

    public bool AddDrop { get; set; }

    public override void Begin(string source, IReadOnlyList<string> columns)
    {
        var table = SqlIdentifierEscaper.EscapeIdentifier(source);
        Output.Write($"\n-- {source}\n");
        if (AddDrop)
        {
            Output.Write($"DROP TABLE IF EXISTS {table};\n");
        }

        if (CreateStatement is not null)
        {
            Output.Write(CreateStatement + ";\n");
        }

        _insert = $"INSERT INTO {table} ({string.Join(", ", columns.Select(SqlIdentifierEscaper.EscapeIdentifier))}) VALUES\n";
    }

    public override void Row(object?[] values)
    {
        _batch.Add("(" + string.Join(", ", values.Select(Literal)) + ")");
        if (_batch.Count >= Math.Max(1, rowsPerBatch))
        {
            Flush();
        }
    }

    public override void End() => Flush();

    private void Flush()
    {
        if (_batch.Count > 0)
        {
            Output.Write(_insert + string.Join(",\n", _batch) + ";\n");
            _batch.Clear();
        }
    }

    /// <summary>A value as an SQL literal; a TIME value keeps the server's own text form.</summary>
    public static string Literal(object? value) =>
        value is TimeSpan ? SqlScriptText.Quote(Text(value)) : SqlScriptText.Literal(value);
}
