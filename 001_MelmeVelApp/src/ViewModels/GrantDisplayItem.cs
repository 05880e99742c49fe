namespace MelmeVel.App.ViewModels;

/// <summary>
/// Kullanıcı yönetimi sekmesindeki Yetkiler listesinin bir satırı.
/// </summary>
public sealed class GrantDisplayItem
{
    /// <summary>
    /// This is the full text of one row in the grants list.
    /// </summary>
    public required string DisplayText { get; init; }
}
