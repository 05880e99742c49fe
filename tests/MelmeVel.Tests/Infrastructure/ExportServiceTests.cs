/*
 * Integration tests for the export service. They export a table to CSV with progress, export a
 * table to a SQL script that is run back through the query service, and send one custom query to
 * xlsx, JSON, XML, HTML and Markdown, reading each file with a parser for its format. ExportAsync
 * builds a request for the fixture connection and database with a file in this test's temporary
 * folder, lets the test adjust it, runs the export and returns the path. Dispose removes the
 * folder.
 */
using System.Text.Json;
using System.Xml.Linq;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MiniExcelLibs;

namespace MelmeVel.Tests.Infrastructure;

public class ExportServiceTests : IClassFixture<ServerFixture>, IDisposable
{
    private readonly ServerFixture _fx;
    private readonly IExportService _export;
    private readonly string _folder = Directory.CreateTempSubdirectory("i4-export-").FullName;

    public ExportServiceTests(ServerFixture fixture)
    {
        _fx = fixture;
        _export = fixture.Get<IExportService>();
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Records each progress value in order, and tests read the last one as the final row count.
    /// </summary>
    private sealed class Counts : IProgress<long>
    {
        public List<long> Reported { get; } = [];

        public void Report(long value) => Reported.Add(value);
    }

    private async Task<string> ExportAsync(ExportFormat format, string file, Action<ExportRequestDto> adjust, Counts? progress = null)
    {
        var request = new ExportRequestDto { ConnectionId = _fx.ConnectionId, Schema = _fx.Database, Format = format, DestinationPath = Path.Combine(_folder, file) };
        adjust(request);
        await _export.ExportAsync(request, progress);
        return request.DestinationPath;
    }

    [Fact]
    public async Task A_table_goes_to_csv_with_its_delimiter_header_and_quoting_and_progress_counts_rows()
    {
        await _fx.ExecAsync("CREATE TABLE e_csv (id INT PRIMARY KEY, name VARCHAR(30), price DECIMAL(6,2), made DATETIME);" +
            "INSERT INTO e_csv VALUES (1, 'plain', 2.50, '2024-05-06 07:08:09'), (2, 'semi;colon \"q\"', NULL, NULL)");
        var progress = new Counts();

        var path = await ExportAsync(ExportFormat.Csv, "t.csv", r => { r.TableNames = ["e_csv"]; r.FieldDelimiter = ";"; }, progress);

        // Fields are separated by ";" and rows end in CRLF. A field holding the delimiter or a
        // quote is wrapped in quotes with inner quotes doubled, and NULL becomes an empty field.
        Assert.Equal("id;name;price;made\r\n1;plain;2.50;2024-05-06 07:08:09\r\n2;\"semi;colon \"\"q\"\"\";;\r\n", await File.ReadAllTextAsync(path));
        // The last progress report matches the 2 rows written.
        Assert.Equal(2, progress.Reported.Last());
    }

    [Fact]
    public async Task Sql_export_writes_drop_create_and_batched_inserts_that_restore_the_table()
    {
        await _fx.ExecAsync("CREATE TABLE e_sql (id INT PRIMARY KEY, txt TEXT, bin VARBINARY(4));" +
            "INSERT INTO e_sql VALUES (1, 'it''s \\\\ a\nline', 0x00FF), (2, NULL, ''), (3, 'x', NULL)");
        // A snapshot of every value, with NULL and binary turned into text, to compare after the
        // round trip.
        var before = await _fx.ScalarAsync("SELECT GROUP_CONCAT(id, '|', IFNULL(txt, 'null'), '|', IFNULL(HEX(bin), 'null') ORDER BY id) FROM e_sql");

        var path = await ExportAsync(ExportFormat.Sql, "t.sql", r => { r.TableNames = ["e_sql"]; r.AddDropStatements = true; r.RowsPerInsertBatch = 2; });
        var script = await File.ReadAllTextAsync(path);
        Assert.Contains("DROP TABLE IF EXISTS `e_sql`;", script);
        // Three rows in batches of 2 make two INSERT statements (2 + 1), and splitting on the
        // INSERT text gives one more piece than there are matches.
        Assert.Equal(2, script.Split("INSERT INTO `e_sql`").Length - 1);

        await _fx.ExecAsync("DROP TABLE e_sql");
        // The whole script runs as one batch, so it only succeeds if the DROP, CREATE and INSERT
        // statements and their escaped strings and binary values are valid together.
        var run = await _fx.Get<IQueryService>().ExecuteAsync(new QueryRequestDto { ConnectionId = _fx.ConnectionId, Database = _fx.Database, SqlText = script });
        Assert.True(run.IsSuccess, run.ErrorMessage);
        Assert.Equal(before, await _fx.ScalarAsync("SELECT GROUP_CONCAT(id, '|', IFNULL(txt, 'null'), '|', IFNULL(HEX(bin), 'null') ORDER BY id) FROM e_sql"));
    }

    [Fact]
    public async Task A_custom_query_goes_to_xlsx_json_xml_html_and_markdown()
    {
        // Column s holds markup characters and a pipe, and z is NULL in the first row, to test
        // each format's escaping and null handling.
        const string query = "SELECT 1 AS n, 'a<b>|c' AS s, NULL AS z UNION ALL SELECT 2, 'd', 'e'";
        void Query(ExportRequestDto r) => r.CustomQuery = query;

        var xlsx = MiniExcel.Query(await ExportAsync(ExportFormat.Xlsx, "q.xlsx", Query), useHeaderRow: true).Cast<IDictionary<string, object?>>().ToList();
        Assert.Equal(2, xlsx.Count);
        Assert.Equal(("a<b>|c", 2.0), ((string)xlsx[0]["s"]!, Convert.ToDouble(xlsx[1]["n"])));

        using var json = JsonDocument.Parse(await File.ReadAllTextAsync(await ExportAsync(ExportFormat.Json, "q.json", Query)));
        Assert.Equal(JsonValueKind.Null, json.RootElement[0].GetProperty("z").ValueKind);
        Assert.Equal(("a<b>|c", 2), (json.RootElement[0].GetProperty("s").GetString(), json.RootElement[1].GetProperty("n").GetInt32()));

        var xml = XDocument.Load(await ExportAsync(ExportFormat.Xml, "q.xml", Query));
        Assert.Equal(new[] { "a<b>|c", "d" }, xml.Root!.Elements("row").Select(e => e.Element("s")!.Value));
        // For a NULL value, the XML row is expected to leave out the element entirely.
        Assert.Null(xml.Root.Element("row")!.Element("z"));

        Assert.Contains("<td>a&lt;b&gt;|c</td>", await File.ReadAllTextAsync(await ExportAsync(ExportFormat.Html, "q.html", Query)));
        // Markdown escapes the pipe with a backslash, leaves < and > as they are, and writes NULL
        // as an empty cell.
        Assert.Contains("| 1 | a<b>\\|c |  |\n", await File.ReadAllTextAsync(await ExportAsync(ExportFormat.Markdown, "q.md", Query)));
    }
}
