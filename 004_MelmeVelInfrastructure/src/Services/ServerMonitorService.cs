/*
 * Reads and controls server activity for a stored connection: it lists sessions from SHOW FULL
 * PROCESSLIST, ends one with KILL, and reads global status and configuration variables. Every
 * public method opens its own connection from the factory, runs a single statement and disposes
 * the connection. Process rows become ProcessInfo objects whose state is then classified from
 * their Command and State text. Both variable reads share ReadVariablesAsync, which returns a
 * name-to-text dictionary.
 */
using System.Globalization;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;
using MelmeVel.Infrastructure.Connections;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// The server monitor: SHOW FULL PROCESSLIST, KILL, and the global status and configuration
/// variables.
/// </summary>
public sealed class ServerMonitorService : IServerMonitorService
{
    private readonly MySqlConnectionFactory _factory;

    public ServerMonitorService(MySqlConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// The list includes the session this method opens to read it.
    /// </summary>
    public async Task<IReadOnlyList<ProcessInfo>> GetProcessListAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        await using var command = new MySqlCommand("SHOW FULL PROCESSLIST", connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var processes = new List<ProcessInfo>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Looks columns up by name rather than position and gives null for SQL NULL; values
            // are converted to text with the invariant culture.
            string? Text(string column) =>
                reader.IsDBNull(reader.GetOrdinal(column)) ? null : Convert.ToString(reader.GetValue(reader.GetOrdinal(column)), CultureInfo.InvariantCulture);

            var process = new ProcessInfo
            {
                Id = Convert.ToInt64(reader.GetValue(reader.GetOrdinal("Id")), CultureInfo.InvariantCulture),
                User = Text("User") ?? string.Empty,
                Host = Text("Host") ?? string.Empty,
                Database = Text("db"),
                Command = Text("Command") ?? string.Empty,
                TimeSeconds = long.TryParse(Text("Time"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var time) ? time : 0,
                State = Text("State") is { Length: > 0 } state ? state : null,
                QueryText = Text("Info")
            };
            // Classify needs Command and State already set. Command is checked before State, so a
            // Sleep session stays Sleeping whatever its state. A Query session whose state is
            // "Waiting for table metadata lock" is classified as Locked rather than Querying, and
            // IsBlocked follows from that.
            process.ClassifiedState = Classify(process);
            process.IsBlocked = process.ClassifiedState == ProcessState.Locked;
            processes.Add(process);
        }

        return processes;
    }

    public async Task KillProcessAsync(Guid connectionId, long processId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        // The id is a long written with the invariant culture, so only a number is put into the
        // statement text.
        await using var command = new MySqlCommand("KILL " + processId.ToString(CultureInfo.InvariantCulture), connection);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyDictionary<string, string>> GetStatusVariablesAsync(Guid connectionId, CancellationToken cancellationToken = default) =>
        ReadVariablesAsync(connectionId, "SHOW GLOBAL STATUS", cancellationToken);

    public Task<IReadOnlyDictionary<string, string>> GetConfigurationVariablesAsync(Guid connectionId, CancellationToken cancellationToken = default) =>
        ReadVariablesAsync(connectionId, "SHOW GLOBAL VARIABLES", cancellationToken);

    /// <summary>Sleep is idle, Killed is being ended, "Locked" or "Waiting for ... lock" waits on a lock, Query and Execute are working.</summary>
    private static ProcessState Classify(ProcessInfo process) => process switch
    {
        { Command: "Killed" } => ProcessState.Killing,
        { Command: "Sleep" } => ProcessState.Sleeping,
        { State: "Locked" } => ProcessState.Locked,
        { State: { } state } when state.StartsWith("Waiting for", StringComparison.Ordinal) && state.EndsWith("lock", StringComparison.Ordinal) => ProcessState.Locked,
        { Command: "Query" or "Execute" } => ProcessState.Querying,
        _ => ProcessState.Unknown
    };

    /// <summary>
    /// SHOW GLOBAL STATUS and SHOW GLOBAL VARIABLES both return name and value columns, which this
    /// reads by position.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> ReadVariablesAsync(Guid connectionId, string sql, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        await using var command = new MySqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Names are looked up case-insensitively.
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // NULL values become empty strings; if a name repeats, the later row replaces the
            // earlier one.
            variables[reader.GetString(0)] = reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        return variables;
    }
}
