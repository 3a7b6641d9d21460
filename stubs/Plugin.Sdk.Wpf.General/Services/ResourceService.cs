// Stand-in for Plugin.Sdk.Wpf.Services.ResourceService of the plug-in framework's WPF part: the dialogs' theme.
using System.Windows;
using System.Windows.Controls;

namespace Plugin.Sdk.Wpf.Services;

public class ResourceService
{
    public void SetTheme(ResourceDictionary resources)
    {
        var theme = new ResourceDictionary();
        foreach (var type in new[] { typeof(Button), typeof(TextBox), typeof(ComboBox) })
        {
            var style = new Style(type);
            style.Setters.Add(new Setter(Control.FontSizeProperty, 16.0));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4)));
            if (type == typeof(Button))
            {
                style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 100.0));
                style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 40.0));
            }

            theme.Add(type, style);
        }

        resources.MergedDictionaries.Add(theme);
    }
}
