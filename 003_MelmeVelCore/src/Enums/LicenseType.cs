/*
 * Orders license tiers from Free upward; Free is the zero default value.
 */
namespace MelmeVel.Core.Enums;

public enum LicenseType
{
    Free,
    Trial,
    Professional,
    Enterprise
}
