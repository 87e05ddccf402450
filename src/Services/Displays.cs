using System.Runtime.InteropServices;
using Harbor.Native;

namespace Harbor.Services;

/// <summary>One physical monitor, down to the pixel and the user's chosen DPI scale.</summary>
public sealed record DisplayInfo(
    string DeviceName,
    int Index,
    int Left, int Top, int Right, int Bottom,
    bool IsPrimary,
    double Scale)
{
    public int PixelWidth => Right - Left;
    public int PixelHeight => Bottom - Top;

    public string Label => $"Display {Index}{(IsPrimary ? " (main)" : "")} — {PixelWidth}×{PixelHeight}";
}

/// <summary>Enumerates monitors in pixel space and pairs each with its DPI scale, so a window can be
/// placed by its real rectangle rather than by a WPF DPI-unaware virtual-desktop estimate.</summary>
public static class Displays
{
    public static List<DisplayInfo> All()
    {
        var result = new List<DisplayInfo>();

        // The callback runs synchronously during the call, so the list is complete when All
        // returns.
        Win32.EnumDisplayMonitors(nint.Zero, nint.Zero, (nint monitor, nint hdc, ref RECT clip, nint data) =>
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            // Returning true skips a monitor whose info cannot be read and keeps enumerating the
            // rest.
            if (!Win32.GetMonitorInfoEx(monitor, ref info)) return true;

            // GetDpiForMonitor returns zero on success; 96 DPI is 100%, so 144 DPI gives a scale
            // of 1.5. On failure the monitor is treated as unscaled.
            double scale = Win32.GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 ? dpiX / 96.0 : 1;
            var r = info.rcMonitor;
            // Index is one-based in enumeration order, so the first monitor is Display 1.
            result.Add(new DisplayInfo(info.szDevice, result.Count + 1,
                r.Left, r.Top, r.Right, r.Bottom, (info.dwFlags & 1) != 0, scale));
            return true;
        }, nint.Zero);

        return result;
    }

    /// <summary>The monitor a slot is told to use, falling back to the primary display if it is gone.</summary>
    public static DisplayInfo? Resolve(string? deviceName)
    {
        var all = All();
        // Throws when no monitor is enumerated at all, since First has nothing to fall back on.
        return all.FirstOrDefault(d => d.DeviceName == deviceName)
            ?? all.FirstOrDefault(d => d.IsPrimary)
            ?? all.First();
    }
}
