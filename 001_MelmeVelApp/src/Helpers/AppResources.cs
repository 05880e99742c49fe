using System.Windows;

namespace MelmeVel.App.Helpers;

/// <summary>Swaps one of the resource dictionaries App.xaml merges (a theme or a string table).</summary>
internal static class AppResources
{
    /// <summary>
    /// Replaces the merged dictionary loaded from <paramref name="folder"/> with
    /// <c>folder/name.xaml</c>, e.g. ("Themes", "Dark") loads src/Themes/Dark.xaml.
    /// </summary>
    public static void Replace(string folder, string name)
    {
        var merged = System.Windows.Application.Current.Resources.MergedDictionaries;
        var old = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains(folder + "/", StringComparison.Ordinal) == true);
        var next = new ResourceDictionary { Source = new Uri($"/MelmeVel.App;component/src/{folder}/{name}.xaml", UriKind.Relative) };
        if (old is null)
        {
            merged.Add(next);
        }
        else
        {
            merged[merged.IndexOf(old)] = next;
        }
    }
}
