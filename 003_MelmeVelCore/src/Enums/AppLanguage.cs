/*
 * Lists the two interface languages; an unset value defaults to Turkish.
 */
namespace MelmeVel.Core.Enums;

public enum AppLanguage
{
    Turkish,
    English
}
