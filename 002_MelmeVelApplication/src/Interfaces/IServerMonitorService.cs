/*
 * Monitors one connection: lists processes, kills a process by its long id, and reads status and
 * configuration variables as string-to-string maps.
 */
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface IServerMonitorService
{
    Task<IReadOnlyList<ProcessInfo>> GetProcessListAsync(Guid connectionId, CancellationToken cancellationToken = default);

    Task KillProcessAsync(Guid connectionId, long processId, CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, string>> GetStatusVariablesAsync(Guid connectionId, CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, string>> GetConfigurationVariablesAsync(Guid connectionId, CancellationToken cancellationToken = default);
}
