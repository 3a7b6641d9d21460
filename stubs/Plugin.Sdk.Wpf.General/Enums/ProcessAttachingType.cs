// Stand-in for Plugin.Sdk.Wpf.Enums.ProcessAttachingType of the plug-in framework's WPF part: how a dialog is attached.
namespace Plugin.Sdk.Wpf.Enums;

public enum ProcessAttachingType
{
    CreateNew
}
