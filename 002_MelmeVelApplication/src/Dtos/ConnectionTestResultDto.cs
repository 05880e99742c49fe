using MelmeVel.Core.Enums;

namespace MelmeVel.Application.Dtos;

/// <summary>
/// Reports the outcome of one connection test: success or an error message, the elapsed time, and
/// what was detected about the server and the link.
/// </summary>
public sealed class ConnectionTestResultDto
{
    public bool IsSuccess { get; set; }

    public string? ErrorMessage { get; set; }

    public ServerType? DetectedServerType { get; set; }

    public string? ServerVersion { get; set; }

    public TimeSpan ElapsedTime { get; set; }

    public bool IsEncrypted { get; set; }

    public bool UsedSshTunnel { get; set; }
}
