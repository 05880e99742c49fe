using System.Windows.Markup;

namespace MelmeVel.App.Helpers;

/// <summary>
/// Lists the values of an enum in XAML, for a ComboBox:
/// <c>ItemsSource="{h:EnumValues {x:Type e:SslMode}}"</c>.
/// </summary>
public sealed class EnumValuesExtension(Type enumType) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => Enum.GetValues(enumType);
}
