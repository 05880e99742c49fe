using MelmeVel.App.Helpers;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;

namespace MelmeVel.App.Services;

/// <summary>
/// Switches between the light and the dark brush dictionary (src/Themes). System follows the
/// Windows app mode, also when it changes while the program runs.
/// </summary>
public sealed class ThemeService : IThemeService
{
    public ThemeService()
    {
        WindowThemeHelper.SystemThemeChanged += (_, _) =>
        {
            if (CurrentTheme == ThemeMode.System)
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() => ApplyTheme(ThemeMode.System));
            }
        };
    }

    public ThemeMode CurrentTheme { get; private set; } = ThemeMode.Dark;

    public bool IsEffectivelyDark => CurrentTheme == ThemeMode.Dark
        || (CurrentTheme == ThemeMode.System && WindowThemeHelper.IsSystemDark());

    public event EventHandler? ThemeChanged;

    public void ApplyTheme(ThemeMode theme)
    {
        CurrentTheme = theme;
        var dark = IsEffectivelyDark;
        AppResources.Replace("Themes", dark ? "Dark" : "Light");
        WindowThemeHelper.SetDarkThemeActive(dark);
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }
}
