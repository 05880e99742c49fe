/*
 * Runs one export from an ExportRequestDto, with optional progress reported as long values.
 */
using MelmeVel.Application.Dtos;

namespace MelmeVel.Application.Interfaces;

public interface IExportService
{
    Task ExportAsync(ExportRequestDto request, IProgress<long>? progress = null, CancellationToken cancellationToken = default);
}
