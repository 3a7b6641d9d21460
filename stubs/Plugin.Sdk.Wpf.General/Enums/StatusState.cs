// Stand-in for the state shown by the plug-in framework's StatusPanel control.
namespace Plugin.Sdk.Wpf.Enums;

public enum StatusState
{
    None,
    Info,
    Success,
    Warning,
    Error
}
