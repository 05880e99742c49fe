/*
 * Integration tests for ISearchService: a name search over every schema the connection can see,
 * and a value search within one database that reports where each match lies, using rows seeded
 * into the fixture's scratch database.
 */
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;

namespace MelmeVel.Tests.Infrastructure;

public class SearchServiceTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _fixture;
    private readonly ISearchService _search;

    public SearchServiceTests(ServerFixture fixture)
    {
        _fixture = fixture;
        _search = fixture.Get<ISearchService>();
    }

    [Fact]
    public async Task Finds_a_table_by_name_and_a_row_by_a_value_with_its_key()
    {
        await _fixture.ExecAsync("CREATE TABLE mv6_parcel (id INT PRIMARY KEY, label VARCHAR(40), note TEXT)");
        await _fixture.ExecAsync("INSERT INTO mv6_parcel VALUES (7, 'blue needle', 'plain'), (8, 'hay', 'more hay')");

        // A substring of the table name finds it; because other schemas may match too, Single
        // filters on the scratch database.
        var objects = await _search.SearchObjectsAsync(_fixture.ConnectionId, "6_parc");
        var table = Assert.Single(objects, o => o.Schema == _fixture.Database);
        Assert.Equal((ObjectType.Table, "mv6_parcel"), (table.ObjectType, table.TableName));
        // % and _ in the term are plain characters.
        Assert.Empty(await _search.SearchObjectsAsync(_fixture.ConnectionId, "mv6%parcel"));

        // The uppercase term finds 'blue needle', and the hit carries its table, column, preview
        // and primary key values.
        var rows = await _search.SearchDataAsync(_fixture.ConnectionId, _fixture.Database, "NEEDLE");
        var row = Assert.Single(rows);
        Assert.Equal(("mv6_parcel", "label", "blue needle"), (row.TableName, row.ColumnName, row.Preview));
        Assert.Equal(7, Convert.ToInt32(row.RowKeyValues!["id"]));
        // Restricting the search to a list of tables that excludes mv6_parcel finds nothing.
        Assert.Empty(await _search.SearchDataAsync(_fixture.ConnectionId, _fixture.Database, "needle", ["other_table"]));
    }

    [Fact]
    public async Task A_blank_term_finds_nothing()
    {
        // A term of only spaces counts as blank.
        Assert.Empty(await _search.SearchObjectsAsync(_fixture.ConnectionId, "  "));
        Assert.Empty(await _search.SearchDataAsync(_fixture.ConnectionId, _fixture.Database, ""));
    }
}
