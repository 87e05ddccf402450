using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Harbor.Native;

namespace Harbor.Services;

/// <summary>Window actions invoked from the dock and its context menus.
/// Minimize/close go through the system command path — the same effect
/// the window's own buttons have.</summary>
public static class WindowActions
{
    public static List<AppWindow> WindowsOf(AppWindow app)
        => WindowTracker.Enumerate().Where(w => SameApp(w, app)).ToList();

    /// <summary>
    /// Windows match by AUMID when both have one; otherwise by executable path, ignoring case. Two
    /// windows with a null path and no AUMID never match.
    /// </summary>
    public static bool SameApp(AppWindow a, AppWindow b)
        => a.Aumid != null && b.Aumid != null
            ? a.Aumid.Equals(b.Aumid, StringComparison.OrdinalIgnoreCase)
            : a.ExePath != null && a.ExePath.Equals(b.ExePath, StringComparison.OrdinalIgnoreCase);

    public static void Activate(IntPtr hwnd) => WindowTracker.Activate(hwnd);
    public static void Minimize(IntPtr hwnd) => SysCommand(hwnd, Win32.SC_MINIMIZE);
    public static void Close(IntPtr hwnd) => SysCommand(hwnd, Win32.SC_CLOSE);

    public static void ToggleMaximize(IntPtr hwnd)
        => SysCommand(hwnd, Win32.IsZoomed(hwnd) ? Win32.SC_RESTORE : Win32.SC_MAXIMIZE);

    public static void HideApp(AppWindow app)
    {
        // Each window gets its own minimize command, so an app with several windows hides all of
        // them.
        foreach (var w in WindowsOf(app)) Minimize(w.Handle);
    }

    public static void HideOthers(AppWindow app)
    {
        foreach (var w in WindowTracker.Enumerate())
            if (!SameApp(w, app) && !Win32.IsIconic(w.Handle)) Minimize(w.Handle);
    }

    /// <summary>Restore minimized windows.</summary>
    public static void ShowAll()
    {
        foreach (var w in WindowTracker.Enumerate())
            if (Win32.IsIconic(w.Handle)) SysCommand(w.Handle, Win32.SC_RESTORE);
    }

    public static void QuitApp(AppWindow app)
    {
        foreach (var w in WindowsOf(app)) SysCommand(w.Handle, Win32.SC_CLOSE);
    }

    /// <summary>Centers the window on its current monitor's work area,
    /// preserving its size and z-order.</summary>
    public static void Center(IntPtr hwnd)
    {
        // The restore is sent, not posted, so the rect read next is the restored one.
        if (Win32.IsZoomed(hwnd)) Win32.SendMessage(hwnd, Win32.WM_SYSCOMMAND, Win32.SC_RESTORE, 0);   // can't center a maximized window's own rect meaningfully
        if (!Win32.GetWindowRect(hwnd, out var r)) return;
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        var monitor = Win32.MonitorFromWindow(hwnd, Win32.MONITOR_DEFAULTTONEAREST);
        if (!Win32.GetMonitorInfo(monitor, ref info)) return;

        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        var work = info.rcWork;
        // Math.Max keeps a window larger than the work area pinned at its left or top edge instead
        // of going negative. A 2000-wide window on a 1920 work area gets x = work.Left.
        int x = work.Left + Math.Max(0, (work.Right - work.Left - w) / 2);
        int y = work.Top + Math.Max(0, (work.Bottom - work.Top - h) / 2);
        Win32.SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
    }

    /// <summary>Uses Windows' own native window-placement shortcuts rather than
    /// guessing at Windows 11 snap-layout geometry ourselves.</summary>
    public static void SnapLeft() => Win32.SendChord(Win32.VK_LWIN, Win32.VK_LEFT);
    public static void SnapRight() => Win32.SendChord(Win32.VK_LWIN, Win32.VK_RIGHT);
    public static void MoveToNextScreen() => Win32.SendChord(Win32.VK_LWIN, Win32.VK_SHIFT, Win32.VK_RIGHT);

    public static bool IsKeptOnTop(IntPtr hwnd)
        => (Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE).ToInt64() & Win32.WS_EX_TOPMOST) != 0;

    public static void ToggleKeepOnTop(IntPtr hwnd)
    {
        // -2 is HWND_NOTOPMOST: an on-top window drops the flag, any other window gains it.
        var insertAfter = IsKeptOnTop(hwnd) ? new IntPtr(-2) : Win32.HWND_TOPMOST;
        Win32.SetWindowPos(hwnd, insertAfter, 0, 0, 0, 0,
            Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);
    }

    /// <summary>Opens Explorer with the item selected — from there the user can
    /// copy, delete, open its properties, or anything else Explorer offers,
    /// without Harbor Dock needing its own file-operations logic.</summary>
    public static void ShowInExplorer(string? exePath)
    {
        // Nothing opens for a null or missing path.
        if (exePath is null || !System.IO.File.Exists(exePath)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", "/select,\"" + exePath + "\"") { UseShellExecute = true });
    }

    private static void SysCommand(IntPtr hwnd, int command)
        => Win32.PostMessage(hwnd, Win32.WM_SYSCOMMAND, (IntPtr)command, IntPtr.Zero);
}
