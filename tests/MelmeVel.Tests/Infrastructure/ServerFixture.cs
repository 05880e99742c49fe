using System.Runtime.CompilerServices;
using MelmeVel.Application.DependencyInjection;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;
using MelmeVel.Infrastructure.Connections;
using MelmeVel.Infrastructure.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;

// Every ServerFixture has its own service provider, yet all of them share one app data folder and
// its connections.json; test classes run one at a time so that their writes there cannot collide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelmeVel.Tests.Infrastructure;

/// <summary>
/// The services as the program joins them (AddApplication + AddInfrastructure), a saved profile
/// for the test server named by the MELMEVEL_TEST_DB_* variables, and a scratch database that is
/// dropped afterwards. The app data folder of the whole test run is a temp folder.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    [ModuleInitializer]
    internal static void UseTempAppData()
    {
        var root = Path.Combine(Path.GetTempPath(), "melmevel-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(root);
        // The app folder exists from the start, so tests that delete a file in it do not depend on
        // another test class having saved something there first.
        Directory.CreateDirectory(Path.Combine(root, MelmeVel.Core.Constants.AppConstants.AppDataFolderName));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
    }

    public static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException($"{name} is not set; run the tests through .ci/run or set the MELMEVEL_TEST_DB_* variables.");

    public static ServiceProvider BuildServices()
    {
        var configuration = new ConfigurationBuilder().Build();
        return new ServiceCollection().AddApplication(configuration).AddInfrastructure(configuration).BuildServiceProvider();
    }

    public static ConnectionProfile TestProfile(string name = "test server") => new()
    {
        Name = name,
        Host = Env("MELMEVEL_TEST_DB_HOST"),
        Port = int.Parse(Env("MELMEVEL_TEST_DB_PORT")),
        UserName = Env("MELMEVEL_TEST_DB_USER"),
        ServerType = ServerType.MariaDb,
        SslMode = SslMode.Disabled
    };

    /// <summary>An unpooled connection to the test server under another account, opened by the caller.</summary>
    public static MySqlConnection Direct(string userName, string password) => new(new MySqlConnectionStringBuilder
    {
        Server = Env("MELMEVEL_TEST_DB_HOST"),
        Port = uint.Parse(Env("MELMEVEL_TEST_DB_PORT")),
        UserID = userName,
        Password = password,
        SslMode = MySqlSslMode.None,
        Pooling = false
    }.ConnectionString);

    public ServiceProvider Services { get; } = BuildServices();
    public Guid ConnectionId { get; private set; }
    public string Database { get; } = "mv_test_" + Guid.NewGuid().ToString("N")[..10];

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        var profile = await Get<IConnectionService>().SaveConnectionAsync(TestProfile(), Env("MELMEVEL_TEST_DB_PASSWORD"));
        ConnectionId = profile.Id;
        await ExecAsync($"CREATE DATABASE `{Database}`", inDatabase: false);
    }

    public async Task DisposeAsync()
    {
        await ExecAsync($"DROP DATABASE IF EXISTS `{Database}`", inDatabase: false);
        await Services.DisposeAsync();
    }

    /// <summary>Runs setup SQL straight on the server, in the scratch database.</summary>
    public async Task ExecAsync(string sql, bool inDatabase = true)
    {
        await using var db = await Get<MySqlConnectionFactory>().OpenAsync(ConnectionId);
        if (inDatabase) await db.ChangeDatabaseAsync(Database);
        await using var command = new MySqlCommand(sql, db);
        await command.ExecuteNonQueryAsync();
    }

    public async Task<object?> ScalarAsync(string sql)
    {
        await using var db = await Get<MySqlConnectionFactory>().OpenAsync(ConnectionId);
        await db.ChangeDatabaseAsync(Database);
        await using var command = new MySqlCommand(sql, db);
        return await command.ExecuteScalarAsync();
    }
}
