/*
 * Keeps a map from connection id to server info for every open connection, with all map access
 * under one lock, plus a separately held active connection id. Changes to the active id are
 * announced through ActiveConnectionChanged. Unregistering the connection that is currently active
 * also clears the active id, so listeners then receive null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Models;

namespace MelmeVel.App.Services;

/// <summary>
/// Simple in-process implementation of <see cref="ISessionService"/> that tracks
/// which connections are open and which one is currently active.
/// </summary>
public sealed class InMemorySessionService : ISessionService
{
    /// <summary>
    /// Registering an id that is already present replaces its server info rather than adding a
    /// second entry.
    /// </summary>
    private readonly Dictionary<Guid, ServerInfo> _openConnections = new();
    private readonly object _lock = new();

    /// <inheritdoc />
    public IReadOnlyList<Guid> OpenConnectionIds
    {
        get
        {
            lock (_lock)
            {
                // ToList returns a copy, so callers can enumerate it while the map goes on
                // changing.
                return _openConnections.Keys.ToList();
            }
        }
    }

    /// <inheritdoc />
    public Guid? ActiveConnectionId { get; private set; }

    /// <inheritdoc />
    public event EventHandler<Guid?>? ActiveConnectionChanged;

    /// <inheritdoc />
    public void RegisterOpenConnection(Guid connectionId, ServerInfo serverInfo)
    {
        lock (_lock)
        {
            _openConnections[connectionId] = serverInfo;
        }
    }

    /// <inheritdoc />
    public void UnregisterConnection(Guid connectionId)
    {
        lock (_lock)
        {
            _openConnections.Remove(connectionId);
        }

        if (ActiveConnectionId == connectionId)
        {
            // Clearing goes through SetActiveConnection so that ActiveConnectionChanged fires with
            // null.
            SetActiveConnection(null);
        }
    }

    /// <inheritdoc />
    public void SetActiveConnection(Guid? connectionId)
    {
        // Setting the same value again is a no-op, so the event is raised only on a real change.
        if (ActiveConnectionId == connectionId)
        {
            return;
        }

        ActiveConnectionId = connectionId;
        ActiveConnectionChanged?.Invoke(this, connectionId);
    }

    /// <inheritdoc />
    public ServerInfo? GetServerInfo(Guid connectionId)
    {
        lock (_lock)
        {
            // An unknown or already unregistered id gives null.
            return _openConnections.TryGetValue(connectionId, out var info) ? info : null;
        }
    }
}
