/*
 * Copies tables as a TransferRequestDto describes, with optional progress reported as strings.
 */
using MelmeVel.Application.Dtos;

namespace MelmeVel.Application.Interfaces;

public interface IDataTransferService
{
    Task TransferAsync(TransferRequestDto request, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
}
