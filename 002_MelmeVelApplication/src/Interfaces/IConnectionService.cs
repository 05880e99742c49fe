/*
 * Manages connections: tests a ConnectionDto, opens and closes saved connections by id, lists,
 * saves and deletes profiles, and reads server info.
 */
using MelmeVel.Application.Dtos;
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface IConnectionService
{
    /// <summary>
    /// Takes a DTO rather than an id, so a connection can be tested without being saved.
    /// </summary>
    Task<ConnectionTestResultDto> TestConnectionAsync(ConnectionDto connection, CancellationToken cancellationToken = default);

    Task<ServerInfo> OpenConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default);

    Task CloseConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ConnectionProfile>> GetAllConnectionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The plain-text password is passed apart from the profile and may be null; the saved profile
    /// is returned.
    /// </summary>
    Task<ConnectionProfile> SaveConnectionAsync(ConnectionProfile connection, string? plainTextPassword = null, CancellationToken cancellationToken = default);

    Task DeleteConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default);

    Task<ServerInfo> GetServerInfoAsync(Guid connectionId, CancellationToken cancellationToken = default);
}
