using System.Diagnostics;
using System.Drawing;
using H.NotifyIcon.Core;

namespace KeystrokeCounter.Windows.Services;

/// <summary>
/// The notification-area icon: its tooltip shows today's count, a click shows the window and its
/// menu shows the window or exits.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly Icon _icon;
    private readonly TrayIconWithContextMenu _trayIcon;

    public TrayService(Action showWindow, Action exitApp)
    {
        _icon = new Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "TrayIcon.ico"));
        _trayIcon = new TrayIconWithContextMenu
        {
            Icon = _icon.Handle,
            ToolTip = "KeystrokeCounter",
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("Show", (_, _) => showWindow()),
                    new PopupMenuItem("Exit", (_, _) => exitApp()),
                },
            },
        };
        _trayIcon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp)
                showWindow();
        };
        _trayIcon.Create();
    }

    public void UpdateToolTip(string text)
    {
        _trayIcon.UpdateToolTip(text);
    }

    public static void OpenDashboardInBrowser()
    {
        Process.Start(new ProcessStartInfo(ConfigService.DashboardUrl) { UseShellExecute = true });
    }

    public void Dispose()
    {
        _trayIcon.Dispose();
        _icon.Dispose();
    }
}
