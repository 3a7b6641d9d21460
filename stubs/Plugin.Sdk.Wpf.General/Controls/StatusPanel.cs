// Stand-in for Plugin.Sdk.Wpf.Controls.StatusPanel of the plug-in framework's WPF part: a status line coloured by its state.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Plugin.Sdk.Wpf.Enums;

namespace Plugin.Sdk.Wpf.Controls;

public class StatusPanel : UserControl
{
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(nameof(State), typeof(StatusState),
        typeof(StatusPanel), new PropertyMetadata(StatusState.None, (d, _) => ((StatusPanel) d).Update()));

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string),
        typeof(StatusPanel), new PropertyMetadata(null, (d, _) => ((StatusPanel) d).Update()));

    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };

    public StatusPanel()
    {
        Content = new Border { Child = _text };
        Update();
    }

    public StatusState State
    {
        get => (StatusState) GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public string Text
    {
        get => (string) GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private void Update()
    {
        _text.Text = Text;
        ((Border) Content).Background = State switch
        {
            StatusState.Info => Brushes.LightBlue,
            StatusState.Success => Brushes.LightGreen,
            StatusState.Warning => Brushes.Khaki,
            StatusState.Error => Brushes.LightPink,
            _ => Brushes.Transparent
        };
        Visibility = State == StatusState.None && string.IsNullOrEmpty(Text) ? Visibility.Collapsed : Visibility.Visible;
    }
}
