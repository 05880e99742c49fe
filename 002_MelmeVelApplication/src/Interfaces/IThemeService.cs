/*
 * Exposes the current ThemeMode and a dark flag, with a ThemeChanged event and ApplyTheme to set a
 * mode.
 */
using MelmeVel.Core.Enums;

namespace MelmeVel.Application.Interfaces;

public interface IThemeService
{
    ThemeMode CurrentTheme { get; }

    bool IsEffectivelyDark { get; }

    event EventHandler ThemeChanged;

    void ApplyTheme(ThemeMode theme);
}
