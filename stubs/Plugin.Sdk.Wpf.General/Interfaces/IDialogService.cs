// Stand-in for Plugin.Sdk.Wpf.Interfaces.IDialogService of the plug-in framework's WPF part: shows a view model's view as a modal dialog.
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;

namespace Plugin.Sdk.Wpf.Interfaces;

public interface IDialogService
{
    void ShowDialog<TViewModel>(ProcessAttachingType attachingType, string title, params Parameter[] parameters) where TViewModel : class;
}
