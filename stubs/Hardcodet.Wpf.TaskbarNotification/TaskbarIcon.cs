// Stand-in: the Hardcodet.Wpf.TaskbarNotification package is not served by the registry here, so
// this assembly of the same name gives MainWindow.xaml its TaskbarIcon by handing on to
// H.NotifyIcon.Wpf's TaskbarIcon (IconSource, ToolTipText, MenuActivation, ContextMenu,
// TrayMouseDoubleClick, Dispose).
namespace Hardcodet.Wpf.TaskbarNotification;

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    /// <summary>
    /// Hardcodet's icon shows as soon as it exists, even as a window resource outside the visual
    /// tree; H.NotifyIcon's does so only once created explicitly.
    /// </summary>
    public TaskbarIcon()
    {
        ForceCreate(enablesEfficiencyMode: false);
    }
}
