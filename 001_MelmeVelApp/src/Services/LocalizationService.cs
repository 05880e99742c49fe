using System.Globalization;
using MelmeVel.App.Helpers;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;

namespace MelmeVel.App.Services;

/// <summary>
/// Switches the string dictionary (src/Localization/English.xaml or Turkish.xaml) that the
/// application resources hold; strings are looked up there by key.
/// </summary>
public sealed class LocalizationService : ILocalizationService
{
    public AppLanguage CurrentLanguage { get; private set; } = AppLanguage.English;

    public event EventHandler<AppLanguage>? LanguageChanged;

    public void SetLanguage(AppLanguage language)
    {
        CurrentLanguage = language;
        AppResources.Replace("Localization", language.ToString());
        LanguageChanged?.Invoke(this, language);
    }

    /// <summary>A key with no string in the dictionary comes back as itself.</summary>
    public string GetString(string key) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? key;

    public string GetString(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, GetString(key), args);
}
