/*
 * Ranks risk in ascending order; default(AlterRiskLevel) is None, the zero value.
 */
namespace MelmeVel.Core.Enums;

public enum AlterRiskLevel
{
    None,
    Low,
    Medium,
    High,
    Critical
}
