using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using Harbor.Native;

namespace Harbor.Services;

/// <summary>
/// Finds the application windows that would show up in the Windows taskbar. Owned, cloaked and
/// untitled windows, and tool windows without the app-window style, are skipped, so popups, menus
/// and background plumbing stay out of the dock.
///
/// UWP apps are hosted by ApplicationFrameHost.exe, so for those the real owner is found among the
/// window's children. Each window's app id comes from its AppUserModelID (the per-window PKey
/// first, the launched process's whole-process AppId as the fallback) rather than the exe path.
/// </summary>
public static class WindowTracker
{
    private const string FrameHostExe = "applicationframehost.exe";
    private const int GWL_STYLE = -16;
    private static readonly HashSet<string> IgnoredClasses = new(StringComparer.Ordinal)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Windows.UI.Core.CoreWindow",
    };
    // Resolving a window's identity reads its property store and its process; answers are cached per
    // window handle and dropped once the window is no longer enumerated.
    private static readonly ConcurrentDictionary<nint, Identity> IdentityCache = new();

    /// <summary>Taskbar windows of other processes, in enumeration order.</summary>
    public static List<AppWindow> Enumerate()
    {
        var windows = new List<AppWindow>();
        var exeByPid = new Dictionary<uint, string>();
        var alive = new HashSet<nint>();
        uint ownPid = (uint)Environment.ProcessId;

        Win32.EnumWindows((hwnd, _) =>
        {
            if (!IsTaskbarWindow(hwnd)) return true;
            Win32.GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == ownPid) return true;
            alive.Add(hwnd);

            if (!IdentityCache.TryGetValue(hwnd, out var id))
            {
                // The pid-to-exe map is shared across this whole pass, so several windows of one
                // process open that process only once.
                id = Resolve(hwnd, pid, exeByPid, out bool final);
                // Only final results are cached. A UWP host whose app window hasn't appeared yet
                // is resolved again on every pass until it settles.
                if (final) IdentityCache[hwnd] = id;
            }
            var exe = id.ExePath is null ? null : Path.GetFileName(id.ExePath).ToLowerInvariant();
            windows.Add(new AppWindow(hwnd, id.ExePath, exe, id.Aumid, Win32.GetWindowTitle(hwnd)));
            return true;
        }, IntPtr.Zero);

        // Take a snapshot of the stale handles first, then evict them, so closed windows don't
        // keep cache entries and a reused handle value doesn't inherit a stale identity.
        foreach (var h in IdentityCache.Keys.Where(h => !alive.Contains(h)).ToList())
            IdentityCache.TryRemove(h, out _);
        return windows;
    }

    /// <summary>Builds the AppWindow for a single window by handle.</summary>
    public static AppWindow Describe(nint hwnd)
    {
        Win32.GetWindowThreadProcessId(hwnd, out uint pid);
        // A cache miss here is resolved without being stored, so only Enumerate fills and prunes
        // the cache.
        if (!IdentityCache.TryGetValue(hwnd, out var id))
            id = Resolve(hwnd, pid, new Dictionary<uint, string>(), out _);
        var exe = id.ExePath is null ? null : Path.GetFileName(id.ExePath).ToLowerInvariant();
        return new AppWindow(hwnd, id.ExePath, exe, id.Aumid, Win32.GetWindowTitle(hwnd));
    }

    /// <summary>The window's .exe and Application User Model ID.</summary>
    private readonly record struct Identity(string? ExePath, string? Aumid);

    /// <summary>A final result is cached; a partial one — a UWP host whose real app window doesn't
    /// exist yet — is returned for this cycle only and re-resolved on the next one.</summary>
    private static Identity Resolve(nint hwnd, uint pid, Dictionary<uint, string> exeByPid, out bool final)
    {
        final = true;
        var ownExe = ExePath(pid, exeByPid);
        var aumid = WindowAumid(hwnd);
        if (ownExe is not null && Path.GetFileName(ownExe).Equals(FrameHostExe, StringComparison.OrdinalIgnoreCase))
        {
            uint childPid = 0;
            // The first child owned by a different process is taken as the hosted app. Children in
            // the host's own process are skipped.
            Win32.EnumChildWindows(hwnd, (child, _) =>
            {
                Win32.GetWindowThreadProcessId(child, out uint p);
                if (p == pid) return true;
                childPid = p;
                return false;
            }, IntPtr.Zero);
            // A childPid of 0 means every child belonged to the host, or there were no children at
            // all.
            if (childPid == 0)
            {
                final = aumid is not null; // no hosted app window yet — settled only if the window carries its own AUMID
                return new Identity(null, aumid);
            }
            // The AUMID set on the window wins. Otherwise use the hosted process's launch AUMID,
            // not the host's.
            return new Identity(ExePath(childPid, exeByPid), aumid ?? ProcessAumid(childPid));
        }
        // Ordinary windows fall back to their own process's launch AUMID when the window carries
        // none.
        return new Identity(ownExe, aumid ?? ProcessAumid(pid));
    }

    /// <summary>True when the foreground window belongs to another process, shares the dock's
    /// monitor, is neither maximized nor captioned, and covers that monitor's full bounds.</summary>
    public static bool IsFullscreenAppOnMonitorOf(nint dockHwnd)
    {
        var fg = Win32.GetForegroundWindow();
        if (fg == IntPtr.Zero || fg == dockHwnd) return false;
        Win32.GetWindowThreadProcessId(fg, out uint fgPid);
        // Windows of the dock's own process never count, so its own popups can't hide it.
        if ((int)fgPid == Environment.ProcessId) return false;
        if (IgnoredClasses.Contains(Win32.GetClassName(fg))) return false;
        if (Win32.IsZoomed(fg)) return false; // maximized windows don't count
        long style = Win32.GetWindowLongPtr(fg, GWL_STYLE).ToInt64();
        // WS_CAPTION spans two style bits (border and dialog frame), so only a window with both is
        // treated as captioned.
        if ((style & Win32.WS_CAPTION) == Win32.WS_CAPTION) return false;
        var monitor = Win32.MonitorFromWindow(fg, Win32.MONITOR_DEFAULTTONEAREST);
        // A fullscreen window on another monitor doesn't affect this dock.
        if (monitor != Win32.MonitorFromWindow(dockHwnd, Win32.MONITOR_DEFAULTTONEAREST)) return false;
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!Win32.GetMonitorInfo(monitor, ref mi) || !Win32.GetWindowRect(fg, out var r)) return false;
        var b = mi.rcMonitor;
        // The window only has to cover the monitor, not match it. For a monitor of 0,0,1920,1080,
        // a window at -8,-8,1928,1088 counts.
        return r.Left <= b.Left && r.Top <= b.Top && r.Right >= b.Right && r.Bottom >= b.Bottom;
    }

    /// <summary>True when the foreground window of another process is visible, not minimized, not
    /// part of the shell, and its visible bounds intersect the given area.</summary>
    internal static bool ForegroundOverlaps(RECT area)
    {
        var fg = Win32.GetForegroundWindow();
        if (fg == IntPtr.Zero || Win32.IsIconic(fg) || !Win32.IsWindowVisible(fg)) return false;
        Win32.GetWindowThreadProcessId(fg, out uint fgPid);
        if ((int)fgPid == Environment.ProcessId) return false;
        if (IgnoredClasses.Contains(Win32.GetClassName(fg))) return false; // the desktop / taskbars don't count
        // Visible window rect (DWM frame) where available; fall back to GetWindowRect.
        if (Win32.DwmGetWindowAttribute(fg, Win32.DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r,
                Marshal.SizeOf<RECT>()) != 0
            && !Win32.GetWindowRect(fg, out r)) return false;
        // Strict comparisons mean shared edges are not an overlap. A window whose Bottom is 1040
        // does not overlap an area whose Top is 1040.
        return r.Left < area.Right && r.Right > area.Left && r.Top < area.Bottom && r.Bottom > area.Top;
    }

    /// <summary>Brings a window to the front, restoring it if minimized.</summary>
    public static void Activate(nint hwnd) => Win32.ForceForeground(hwnd);

    public static bool IsTaskbarWindow(nint hwnd)
    {
        if (!Win32.IsWindowVisible(hwnd)) return false;
        // Owned windows such as dialogs belong to their owner's entry.
        if (Win32.GetWindow(hwnd, Win32.GW_OWNER) != IntPtr.Zero) return false;
        long exStyle = Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE).ToInt64();
        // A tool window stays listed only if it also opts in with WS_EX_APPWINDOW.
        if ((exStyle & Win32.WS_EX_TOOLWINDOW) != 0 && (exStyle & Win32.WS_EX_APPWINDOW) == 0) return false;
        if (Win32.GetWindowTextLength(hwnd) == 0) return false;
        // DWMWA_CLOAKED: cloaked windows are skipped
        if (Win32.DwmGetWindowAttribute(hwnd, Win32.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
            return false;
        return !IgnoredClasses.Contains(Win32.GetClassName(hwnd));
    }

    /// <summary>The window's own Application User Model ID, via its property store, if it has been set.</summary>
    private static string? WindowAumid(nint hwnd)
    {
        var iid = typeof(IPropertyStore).GUID;
        if (Win32.SHGetPropertyStoreForWindow(hwnd, ref iid, out var store) != 0 || store is null) return null;
        try
        {
            var key = Win32.PKEY_AppUserModel_ID;
            if (store.GetValue(ref key, out var pv) != 0) return null;
            // Only string values are accepted, and the PROPVARIANT is always cleared, even when
            // the value isn't used.
            try { return pv.vt == Win32.VT_LPWSTR ? NullIfEmpty(Marshal.PtrToStringUni(pv.pointer)) : null; }
            finally { Win32.PropVariantClear(ref pv); }
        }
        finally { Marshal.ReleaseComObject(store); }
    }

    /// <summary>The AUMID the process was launched under, if any.</summary>
    private static string? ProcessAumid(uint pid)
    {
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        var h = Win32.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            uint len = 0;
            // The first call passes no buffer, only to learn the required length in len.
            Win32.GetApplicationUserModelId(h, ref len, null);
            if (len == 0) return null;
            var sb = new System.Text.StringBuilder((int)len);
            return Win32.GetApplicationUserModelId(h, ref len, sb) == 0 ? NullIfEmpty(sb.ToString()) : null;
        }
        finally { Win32.CloseHandle(h); }
    }

    private static string? ExePath(uint pid, Dictionary<uint, string> cache)
    {
        if (cache.TryGetValue(pid, out var cached)) return cached;
        string? path = null;
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        var h = Win32.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h != IntPtr.Zero)
        {
            try
            {
                var sb = new System.Text.StringBuilder(1024);
                // size goes in as the buffer capacity and comes back as the number of characters
                // written.
                int size = sb.Capacity;
                if (Win32.QueryFullProcessImageName(h, 0, sb, ref size)) path = sb.ToString();
            }
            finally { Win32.CloseHandle(h); }
        }
        // Failures are cached as null too, so a process that can't be opened is tried only once
        // per pass.
        cache[pid] = path!;
        return path;
    }

    /// <summary>
    /// Blank or whitespace-only ids are treated the same as no id.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
