/*
 * Reads and saves settings as a SettingsDto, and resets them to their defaults.
 */
using MelmeVel.Application.Dtos;

namespace MelmeVel.Application.Interfaces;

public interface ISettingsService
{
    Task<SettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default);

    Task SaveSettingsAsync(SettingsDto settings, CancellationToken cancellationToken = default);

    Task ResetToDefaultsAsync(CancellationToken cancellationToken = default);
}
