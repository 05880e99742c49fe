using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;
using MySqlConnector;

namespace MelmeVel.Tests.Infrastructure;

public class UserManagementServiceTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _fixture;
    private readonly IUserManagementService _users;

    public UserManagementServiceTests(ServerFixture fixture)
    {
        _fixture = fixture;
        _users = fixture.Get<IUserManagementService>();
    }

    private static string NewUserName() => "mv6_" + Guid.NewGuid().ToString("N")[..10];

    private GrantInfo OnDatabase(string privilege) => new() { Privilege = privilege, Level = PrivilegeLevel.Database, Schema = _fixture.Database };

    private async Task<UserInfo?> FindAsync(Guid connectionId, string userName) =>
        (await _users.GetUsersAsync(connectionId)).SingleOrDefault(u => u.UserName == userName && u.Host == "%");

    private static async Task<string> LogInAsync(string userName, string password)
    {
        await using var connection = ServerFixture.Direct(userName, password);
        await connection.OpenAsync();
        await using var command = new MySqlCommand("SELECT CURRENT_USER()", connection);
        return (string)(await command.ExecuteScalarAsync())!;
    }

    private Task DropIfPresentAsync(string userName) => _fixture.ExecAsync($"DROP USER IF EXISTS '{userName}'@'%'", inDatabase: false);

    [Fact]
    public async Task Created_user_is_listed_with_its_schema_grant_then_a_new_list_replaces_it_and_drop_removes_it()
    {
        var name = NewUserName();
        await _fixture.ExecAsync("CREATE TABLE parcel (id INT PRIMARY KEY)");
        try
        {
            var created = await _users.CreateUserWithPrivilegesAsync(_fixture.ConnectionId, name, "%", "first-Pw1", [OnDatabase("SELECT")]);
            Assert.True(created.Succeeded, created.Message);

            var grant = Assert.Single((await FindAsync(_fixture.ConnectionId, name))!.Grants, g => g.Privilege != "USAGE");
            Assert.Equal(("SELECT", PrivilegeLevel.Database, _fixture.Database, (string?)null, false), (grant.Privilege, grant.Level, grant.Schema, grant.Table, grant.WithGrantOption));

            var applied = await _users.ApplyPrivilegesAsync(_fixture.ConnectionId, name, "%",
            [
                new GrantInfo { Privilege = "INSERT, update", Level = PrivilegeLevel.Database, Schema = _fixture.Database, WithGrantOption = true },
                new GrantInfo { Privilege = "SELECT", Level = PrivilegeLevel.Table, Schema = _fixture.Database, Table = "parcel" },
                new GrantInfo { Privilege = "UPDATE (`id`)", Level = PrivilegeLevel.Column, Schema = _fixture.Database, Table = "parcel" }
            ]);
            Assert.True(applied.Succeeded, applied.Message);
            Assert.Equal([_fixture.Database], applied.GrantedDatabases);

            var grants = (await FindAsync(_fixture.ConnectionId, name))!.Grants
                .Where(g => g.Privilege != "USAGE")
                .Select(g => $"{g.Privilege} {g.Level} {g.Table} {g.WithGrantOption}").Order().ToList();
            Assert.Equal(["INSERT Database  True", "SELECT Table parcel False", "UPDATE (`id`) Column parcel False", "UPDATE Database  True"], grants);

            await _users.DropUserAsync(_fixture.ConnectionId, name, "%");
            Assert.Null(await FindAsync(_fixture.ConnectionId, name));
        }
        finally
        {
            await DropIfPresentAsync(name);
        }
    }

    [Fact]
    public async Task Changed_password_logs_in_and_a_locked_account_is_refused_until_unlocked()
    {
        var name = NewUserName();
        // A quote and a backslash must reach the server as typed.
        const string password = @"n3w'Pa\ss";
        try
        {
            await _users.CreateUserAsync(_fixture.ConnectionId, name, "%", "first-Pw1");
            await _users.ChangePasswordAsync(_fixture.ConnectionId, name, "%", password);
            Assert.Equal($"{name}@%", await LogInAsync(name, password));

            await _users.SetAccountLockedAsync(_fixture.ConnectionId, name, "%", true);
            Assert.True((await FindAsync(_fixture.ConnectionId, name))!.IsLocked);
            await Assert.ThrowsAsync<MySqlException>(() => LogInAsync(name, password));

            await _users.SetAccountLockedAsync(_fixture.ConnectionId, name, "%", false);
            Assert.False((await FindAsync(_fixture.ConnectionId, name))!.IsLocked);
            Assert.Equal($"{name}@%", await LogInAsync(name, password));
        }
        finally
        {
            await DropIfPresentAsync(name);
        }
    }

    [Fact]
    public async Task A_failing_grant_is_reported_while_the_others_apply()
    {
        var name = NewUserName();
        try
        {
            await _users.CreateUserAsync(_fixture.ConnectionId, name, "%", "first-Pw1");
            var result = await _users.ApplyPrivilegesAsync(_fixture.ConnectionId, name, "%",
            [
                new GrantInfo { Privilege = "SELECT", Level = PrivilegeLevel.Table, Schema = _fixture.Database, Table = "no_such_table" },
                new GrantInfo { Privilege = "SELECT; DROP DATABASE x", Level = PrivilegeLevel.Global },
                OnDatabase("DELETE")
            ]);

            Assert.False(result.Succeeded);
            Assert.Contains("no_such_table", result.Message);
            Assert.Contains("'SELECT; DROP DATABASE x' is not a privilege", result.Message);
            Assert.Contains((await FindAsync(_fixture.ConnectionId, name))!.Grants, g => g.Privilege == "DELETE" && g.Schema == _fixture.Database);
        }
        finally
        {
            await DropIfPresentAsync(name);
        }
    }

    [Fact]
    public async Task A_global_grant_the_admin_may_not_give_falls_back_to_its_databases()
    {
        var admin = NewUserName();
        var name = NewUserName();
        try
        {
            await _fixture.ExecAsync($"CREATE USER '{admin}'@'%' IDENTIFIED BY 'adm-Pw1'", inDatabase: false);
            await _fixture.ExecAsync($"GRANT ALL ON `{_fixture.Database}`.* TO '{admin}'@'%' WITH GRANT OPTION", inDatabase: false);
            await _fixture.ExecAsync($"GRANT CREATE USER ON *.* TO '{admin}'@'%'", inDatabase: false);
            var profile = ServerFixture.TestProfile("limited admin");
            profile.UserName = admin;
            profile = await _fixture.Get<IConnectionService>().SaveConnectionAsync(profile, "adm-Pw1");

            var result = await _users.CreateUserWithPrivilegesAsync(profile.Id, name, "%", "first-Pw1",
                [new GrantInfo { Privilege = "SELECT, INSERT", Level = PrivilegeLevel.Global }]);

            Assert.True(result.Succeeded, result.Message);
            Assert.True(result.UsedDatabaseFallback);
            Assert.Equal([_fixture.Database], result.GrantedDatabases);
        }
        finally
        {
            await DropIfPresentAsync(name);
            await DropIfPresentAsync(admin);
        }
    }
}
