/*
 * Three cancellable update steps chain by type: CheckForUpdateAsync returns an UpdateInfo for a
 * channel or null, DownloadUpdateAsync turns that into a string, and ApplyUpdateAsync takes it as
 * installerPath.
 */
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface IUpdateService
{
    Task<UpdateInfo?> CheckForUpdateAsync(UpdateChannel channel, CancellationToken cancellationToken = default);

    Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<long>? progress = null, CancellationToken cancellationToken = default);

    Task ApplyUpdateAsync(string installerPath, CancellationToken cancellationToken = default);
}
