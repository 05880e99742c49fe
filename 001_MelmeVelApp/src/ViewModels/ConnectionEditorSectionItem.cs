/*
 * Describes one sidebar entry of the connection dialog. Its title is looked up in the application
 * resources each time it is read and falls back to the title passed in.
 */
namespace MelmeVel.App.ViewModels;

/// <summary>
/// One selectable section of the connection dialog's sidebar.
/// </summary>
public sealed class ConnectionEditorSectionItem
{
    private readonly string _defaultTitle;

    public ConnectionEditorSectionItem(string key, string title, string iconGlyph)
    {
        Key = key;
        _defaultTitle = title;
        IconGlyph = iconGlyph;
    }

    public string Key { get; }

    /// <summary>
    /// Returns the default title when there is no running application, no mapped key, or the
    /// resource is not a string.
    /// </summary>
    public string Title => KeyToResourceKey(Key) is { } resourceKey
        && System.Windows.Application.Current?.TryFindResource(resourceKey) is string localized
        ? localized
        : _defaultTitle;

    public string IconGlyph { get; }

    /// <summary>
    /// Only four keys have resource keys; any other key gets null and so keeps its default title.
    /// </summary>
    private static string? KeyToResourceKey(string key) => key switch
    {
        "General" => "ConnDlg_General",
        "Ssl" => "ConnDlg_Ssl",
        "SshTunnel" => "ConnDlg_Ssh",
        "Advanced" => "ConnDlg_Advanced",
        _ => null,
    };
}
