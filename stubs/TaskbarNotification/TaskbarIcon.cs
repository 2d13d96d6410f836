/*
 * Stand-in for the Hardcodet.Wpf.TaskbarNotification tray icon, which is not served here. It
 * keeps App's using and the members App calls (Icon, ToolTipText, TrayLeftMouseUp, ContextMenu,
 * ShowBalloonTip, Dispose) and hands them on to H.NotifyIcon.Wpf's TaskbarIcon. App makes the icon
 * in code, outside any visual tree, so it is created explicitly here.
 */
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon
{
    None,
    Info,
    Warning,
    Error,
}

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public TaskbarIcon()
    {
        // Efficiency mode would throttle the whole process, recording included.
        ForceCreate(enablesEfficiencyMode: false);
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
        ShowNotification(title, message, symbol switch
        {
            BalloonIcon.Info => NotificationIcon.Info,
            BalloonIcon.Warning => NotificationIcon.Warning,
            BalloonIcon.Error => NotificationIcon.Error,
            _ => NotificationIcon.None,
        });
}
