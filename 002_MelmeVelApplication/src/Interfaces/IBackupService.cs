/*
 * Runs one backup from a BackupRequestDto, with optional progress reported as strings.
 */
using MelmeVel.Application.Dtos;

namespace MelmeVel.Application.Interfaces;

public interface IBackupService
{
    Task BackupAsync(BackupRequestDto request, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
}
