/*
 * Exposes the current language, a LanguageChanged event carrying an AppLanguage, and string lookup
 * by key with optional format arguments.
 */
using MelmeVel.Core.Enums;

namespace MelmeVel.Application.Interfaces;

public interface ILocalizationService
{
    AppLanguage CurrentLanguage { get; }

    event EventHandler<AppLanguage>? LanguageChanged;

    void SetLanguage(AppLanguage language);

    string GetString(string key);

    string GetString(string key, params object[] args);
}
