// Stand-in for Plugin.Sdk.Wpf.ViewModels.AppRouterScreen of the plug-in framework's WPF part: the screen of one dialog window.
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ViewModels;

public class AppRouterScreen : IScreen
{
    public AppRouterScreen(Window view) => View = view;

    public RoutingState Router { get; } = new RoutingState();

    public Window View { get; }
}
