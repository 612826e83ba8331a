using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace Obbenex.Services;

/// <summary>
/// Posts the application's notifications as a balloon on the tray icon.
/// Every call is marshalled synchronously onto the icon's dispatcher.
/// </summary>
public static class NotificationService
{
    /// <summary>The tray icon balloons are attached to. Balloons need an icon to hang
    /// off, so nothing is posted while this is unset.</summary>
    public static TaskbarIcon? Tray { get; set; }

    /// <param name="title">The balloon title.</param>
    /// <param name="message">The balloon text.</param>
    public static void Show(string title, string message)
    {
        // Read once so a concurrent reset of Tray cannot turn null between the check and the use.
        var tray = Tray;
        if (tray is null) return;

        // Invoke blocks the caller until the balloon is posted; calling from a thread the
        // dispatcher is waiting on would deadlock.
        tray.Dispatcher.Invoke(() =>
        {
            try
            {
                tray.ShowNotification(title, message, NotificationIcon.Info);
            }
            catch { /* best effort */ }
        });
    }
}
