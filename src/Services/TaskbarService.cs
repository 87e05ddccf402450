using System.Runtime.InteropServices;
using System.Windows.Threading;
using Harbor.Models;
using Harbor.Native;

namespace Harbor.Services;

/// <summary>
/// Puts the Windows taskbar away while the dock stands in for it, and gives it back. The taskbar
/// is set to auto-hide as well as hidden, so the work area reaches the screen edge; its own state
/// is kept in the settings, so any Harbor process (the watchdog, --restore-taskbar, --uninstall)
/// can put it back.
/// </summary>
public sealed class TaskbarService
{
    private const ushort VK_B = 0x42;
    private const ushort VK_RETURN = 0x0D;

    private DispatcherTimer? _revealWatch;

    /// <summary>True while this process has hidden the taskbar and not yet restored it.</summary>
    public bool IsHidden { get; private set; }

    /// <summary>The main taskbar and the one on every other display.</summary>
    public static IEnumerable<nint> TaskbarWindows()
    {
        var primary = Win32.FindWindow("Shell_TrayWnd", null);
        if (primary != 0) yield return primary;
        nint secondary = 0;
        while ((secondary = Win32.FindWindowEx(0, secondary, "Shell_SecondaryTrayWnd", null)) != 0)
            yield return secondary;
    }

    public void Hide(DockSettings settings)
    {
        var tray = Win32.FindWindow("Shell_TrayWnd", null);
        if (tray == 0) return;
        var data = Bar(tray);
        // Recorded once: after Explorer restarts the dock hides it again, and the state read then
        // is Harbor's auto-hide, not the user's.
        settings.OriginalTaskbarState ??= (int)Win32.SHAppBarMessage(Win32.ABM_GETSTATE, ref data);
        data.lParam = settings.OriginalTaskbarState.Value | Win32.ABS_AUTOHIDE;
        Win32.SHAppBarMessage(Win32.ABM_SETSTATE, ref data);
        foreach (var window in TaskbarWindows())
            Win32.ShowWindow(window, Win32.SW_HIDE);
        IsHidden = true;
        settings.TaskbarHidden = true;
        SettingsService.Save(settings);
        Log.Info($"Taskbar hidden (its own state {settings.OriginalTaskbarState})");
    }

    public void Restore(DockSettings settings)
    {
        var tray = Win32.FindWindow("Shell_TrayWnd", null);
        // Without Explorer there is nothing to put the state back on; the record stays for the
        // next restore.
        if (tray == 0)
        {
            Log.Info("Taskbar restore: Explorer's taskbar is not there");
            return;
        }
        if (settings.OriginalTaskbarState is int original)
        {
            var data = Bar(tray);
            data.lParam = original;
            Win32.SHAppBarMessage(Win32.ABM_SETSTATE, ref data);
        }
        foreach (var window in TaskbarWindows())
            Win32.ShowWindow(window, Win32.SW_SHOW);
        IsHidden = false;
        settings.TaskbarHidden = false;
        settings.OriginalTaskbarState = null;
        SettingsService.Save(settings);
        Log.Info("Taskbar restored");
    }

    /// <summary>Shows the notification icons the dock has no place for: the taskbar comes back
    /// with its "show hidden icons" overflow open, and goes away again once the user is done.</summary>
    public void RevealTray()
    {
        var tray = Win32.FindWindow("Shell_TrayWnd", null);
        if (tray == 0) return;
        foreach (var window in TaskbarWindows())
            Win32.ShowWindow(window, Win32.SW_SHOW);
        Win32.ForceForeground(tray);
        // Win+B puts the focus on the overflow chevron and Enter opens it. The Windows 10 and
        // Windows 11 taskbars share these keys but no button a program could click.
        Win32.SendWinKey(VK_B);
        // The taskbar and its flyouts, the overflow among them, run on the tray's thread: while
        // the foreground window is on it, the user is still in the tray.
        var trayThread = Win32.GetWindowThreadProcessId(tray, out _);
        var ticks = 0;
        _revealWatch?.Stop();
        var watch = _revealWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        watch.Tick += (_, _) =>
        {
            // Enter waits one tick, so it reaches the chevron Win+B focused.
            if (ticks++ == 0)
            {
                Win32.SendChord(VK_RETURN);
                return;
            }
            if (Win32.GetWindowThreadProcessId(Win32.GetForegroundWindow(), out _) == trayThread)
                return;
            watch.Stop();
            if (Program.DockOwnsTaskbar)
                foreach (var window in TaskbarWindows())
                    Win32.ShowWindow(window, Win32.SW_HIDE);
        };
        watch.Start();
    }

    private static APPBARDATA Bar(nint tray)
        => new() { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = tray };
}
