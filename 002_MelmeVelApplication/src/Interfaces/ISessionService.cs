/*
 * Tracks open connections with their ServerInfo and at most one active connection, reported
 * through ActiveConnectionChanged with a nullable id.
 */
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface ISessionService
{
    IReadOnlyList<Guid> OpenConnectionIds { get; }

    Guid? ActiveConnectionId { get; }

    event EventHandler<Guid?>? ActiveConnectionChanged;

    void RegisterOpenConnection(Guid connectionId, ServerInfo serverInfo);

    void UnregisterConnection(Guid connectionId);

    /// <summary>
    /// Accepts null, so a session can have no active connection.
    /// </summary>
    void SetActiveConnection(Guid? connectionId);

    ServerInfo? GetServerInfo(Guid connectionId);
}
