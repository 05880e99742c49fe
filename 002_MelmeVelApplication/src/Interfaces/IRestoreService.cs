/*
 * Runs one restore from a RestoreRequestDto, with optional progress reported as strings.
 */
using MelmeVel.Application.Dtos;

namespace MelmeVel.Application.Interfaces;

public interface IRestoreService
{
    Task RestoreAsync(RestoreRequestDto request, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
}
