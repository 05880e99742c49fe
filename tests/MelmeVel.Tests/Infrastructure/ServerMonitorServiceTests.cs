using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MySqlConnector;

namespace MelmeVel.Tests.Infrastructure;

public class ServerMonitorServiceTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _fixture;
    private readonly IServerMonitorService _monitor;

    public ServerMonitorServiceTests(ServerFixture fixture)
    {
        _fixture = fixture;
        _monitor = fixture.Get<IServerMonitorService>();
    }

    [Fact]
    public async Task Process_list_shows_a_second_session_which_kill_ends()
    {
        var user = ServerFixture.Env("MELMEVEL_TEST_DB_USER");
        await using var other = ServerFixture.Direct(user, ServerFixture.Env("MELMEVEL_TEST_DB_PASSWORD"));
        await other.OpenAsync();
        await other.ChangeDatabaseAsync(_fixture.Database);

        var process = Assert.Single(await _monitor.GetProcessListAsync(_fixture.ConnectionId), p => p.Id == other.ServerThread);
        Assert.Equal((user, _fixture.Database, "Sleep", ProcessState.Sleeping), (process.User, process.Database, process.Command, process.ClassifiedState));

        await _monitor.KillProcessAsync(_fixture.ConnectionId, process.Id);

        await using var command = new MySqlCommand("SELECT 1", other);
        await Assert.ThrowsAnyAsync<Exception>(() => command.ExecuteScalarAsync());
        Assert.DoesNotContain(await _monitor.GetProcessListAsync(_fixture.ConnectionId), p => p.Id == process.Id && p.Command != "Killed");
    }

    [Fact]
    public async Task Status_and_configuration_variables_come_back_as_text()
    {
        var status = await _monitor.GetStatusVariablesAsync(_fixture.ConnectionId);
        var variables = await _monitor.GetConfigurationVariablesAsync(_fixture.ConnectionId);

        Assert.True(long.Parse(status["Uptime"]) > 0);
        Assert.Equal(ServerFixture.Env("MELMEVEL_TEST_DB_PORT"), variables["port"]);
    }
}
