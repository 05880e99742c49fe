/*
 * Integration tests for the database admin service, checked through the metadata service. One test
 * creates a uniquely named database, alters its character set and collation, and drops it, with a
 * finally block that removes it if a step fails. The other runs truncate, optimize, analyze,
 * check, rename and drop on a table in the fixture database. Both read metadata lists before a
 * change, so they also show that cached lists are refreshed afterwards.
 */
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;

namespace MelmeVel.Tests.Infrastructure;

public class DatabaseAdminServiceTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _fx;
    private readonly IDatabaseAdminService _admin;
    private readonly IMetadataService _metadata;

    public DatabaseAdminServiceTests(ServerFixture fixture)
    {
        _fx = fixture;
        _admin = fixture.Get<IDatabaseAdminService>();
        _metadata = fixture.Get<IMetadataService>();
    }

    [Fact]
    public async Task A_created_database_is_listed_then_altered_and_dropped()
    {
        var id = _fx.ConnectionId;
        // Ten hex characters of a new Guid give a name that no other run uses.
        var name = "mv5_" + Guid.NewGuid().ToString("N")[..10];
        try
        {
            // Read once so that the list is cached: the service must drop it after the change.
            Assert.DoesNotContain(await _metadata.GetDatabasesAsync(id), d => d.Name == name);
            var request = new CreateDatabaseRequest { ConnectionId = id, DatabaseName = name, CharacterSet = "utf8mb4", Collation = "utf8mb4_unicode_ci" };
            await _admin.CreateDatabaseAsync(request);
            // Creating the same database a second time must not throw, and Assert.Single below
            // shows that only one exists.
            await _admin.CreateDatabaseAsync(request);
            var created = Assert.Single(await _metadata.GetDatabasesAsync(id), d => d.Name == name);
            Assert.Equal(("utf8mb4", "utf8mb4_unicode_ci"), (created.CharacterSet, created.Collation));

            await _admin.AlterDatabaseAsync(id, name, "latin1", "latin1_swedish_ci");
            Assert.Equal("latin1_swedish_ci", Assert.Single(await _metadata.GetDatabasesAsync(id), d => d.Name == name).Collation);

            // The request carries both the database name and the DROP statement text that goes
            // with it.
            await _admin.DropDatabaseAsync(new DropConfirmRequest
            {
                ConnectionId = id, ObjectType = ObjectType.Database, ObjectName = name, GeneratedStatement = $"DROP DATABASE `{name}`;"
            });
            Assert.DoesNotContain(await _metadata.GetDatabasesAsync(id), d => d.Name == name);
        }
        finally
        {
            // This runs even when an assertion fails, so no test database is left behind; IF
            // EXISTS keeps it quiet after a successful drop.
            await _fx.ExecAsync($"DROP DATABASE IF EXISTS `{name}`", inDatabase: false);
        }
    }

    [Fact]
    public async Task Table_maintenance_truncates_optimizes_analyzes_checks_renames_and_drops()
    {
        var (id, db) = (_fx.ConnectionId, _fx.Database);
        await _fx.ExecAsync("CREATE TABLE a_rows (id INT PRIMARY KEY); INSERT INTO a_rows VALUES (1), (2)");

        await _admin.TruncateTableAsync(id, db, "a_rows");
        Assert.Equal(0L, Convert.ToInt64(await _fx.ScalarAsync("SELECT COUNT(*) FROM a_rows")));
        await _admin.OptimizeTableAsync(id, db, "a_rows");
        await _admin.AnalyzeTableAsync(id, db, "a_rows");
        // CheckTableAsync returns the server's check result as text, and the test only needs "OK"
        // to appear in it.
        Assert.Contains("OK", await _admin.CheckTableAsync(id, db, "a_rows"));

        // Reading the table list first caches it, so the later Contains shows that the rename
        // cleared the cache.
        Assert.DoesNotContain(await _metadata.GetTablesAsync(id, db), t => t.Name == "a_renamed");
        await _admin.RenameTableAsync(id, db, "a_rows", "a_renamed");
        Assert.Contains(await _metadata.GetTablesAsync(id, db), t => t.Name == "a_renamed");

        await _admin.DropTableAsync(new DropConfirmRequest { ConnectionId = id, ObjectType = ObjectType.Table, Schema = db, ObjectName = "a_renamed" });
        Assert.DoesNotContain(await _metadata.GetTablesAsync(id, db), t => t.Name == "a_renamed");
    }
}
