/*
 * Runs one import and returns a long, with optional progress reported as long values.
 */
using MelmeVel.Application.Dtos;

namespace MelmeVel.Application.Interfaces;

public interface IImportService
{
    Task<long> ImportAsync(ImportRequestDto request, IProgress<long>? progress = null, CancellationToken cancellationToken = default);
}
