/*
 * Loads and saves the whole AppSettingsModel as a single unit.
 */
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface ISettingsRepository
{
    Task<AppSettingsModel> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettingsModel settings, CancellationToken cancellationToken = default);
}
