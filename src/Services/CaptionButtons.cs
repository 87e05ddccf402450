using Harbor.Native;
using System.Windows;
using System.Windows.Automation;

namespace Harbor.Services;

/// <summary>
/// Locates a window's caption buttons (minimize, maximize, close) in screen
/// coordinates, using UI Automation, the known layout of Office frames, or the
/// caption-button bounds DWM reports.
/// </summary>
public static class CaptionButtons
{
    private const int DwmwaCaptionButtonBounds = 5;
    private const int DwmwaExtendedFrameBounds = 9;

    private static readonly HashSet<string> OfficeFrames = new(StringComparer.Ordinal)
    {
        "OpusApp", "XLMAIN", "PPTFrameClass", "rctrl_renwnd32", "Framework::CFrame",
        "OMain", "MSWinPub", "VISIOA", "JWinproj-WhimperMainClass"
    };

    /// <summary>Caption-button area in screen coordinates, or null if none found.</summary>
    public static Rect? Find(IntPtr hwnd)
    {
        // If the window rectangle can't be read, no search is attempted.
        if (!Win32.GetWindowRect(hwnd, out var window)) return null;
        if (OfficeFrames.Contains(Win32.GetClassName(hwnd)))
        {
            // Office frames draw their own caption; its buttons are three
            // equal-sized squares at the frame's right edge.
            return FromOfficeLayout(hwnd);
        }
        // Accessibility is the primary path; DWM's caption-button bounds are
        // the fallback.
        return FromAutomation(hwnd, window) ?? FromDwm(hwnd, window);
    }

    /// <summary>
    /// Office does not publish a single caption rectangle. The buttons sit at the
    /// right edge of the extended frame bounds and are three 48-DIP squares wide;
    /// the height is measured from the title bar's pixels.
    /// </summary>
    private static Rect? FromOfficeLayout(IntPtr hwnd)
    {
        if (Win32.DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out RECT glass,
                System.Runtime.InteropServices.Marshal.SizeOf<RECT>()) != 0)
            return null;

        // A DPI of 0 is clamped to 1 so the scale is never zero. At 144 DPI the scale is 1.5,
        // buttons are 72 px, and the group is 216 px wide.
        double scale = Math.Max(1u, Win32.GetDpiForWindow(hwnd)) / 96.0;
        double buttonWidth = Math.Round(48.0 * scale);
        double height = TitleBarHeight(glass, buttonWidth, scale);
        double left = glass.Right - 3 * buttonWidth;
        return new Rect(left, glass.Top, 3 * buttonWidth, height);
    }

    private static double TitleBarHeight(RECT frame, double button, double scale)
    {
        // The sample column sits at 1.17 button widths from the right edge, which is inside the
        // middle button.
        int x = (int)(frame.Right - 1.5 * button + 0.33 * button);
        int first = frame.Top + 2;
        // Search at most 80 DIPs below the frame's top.
        int end = frame.Top + (int)(80.0 * scale);
        IntPtr screen = Win32.GetDC(IntPtr.Zero);
        try
        {
            // CLR_INVALID means the pixel couldn't be read, so the default 48-DIP height is used.
            uint reference = Win32.GetPixel(screen, x, first);
            if (reference == Win32.CLR_INVALID) return Math.Round(48.0 * scale);
            for (int y = first + 1; y < end; y++)
            {
                uint current = Win32.GetPixel(screen, x, y);
                // This is the summed per-channel RGB difference, 0 to 765. Anything above 60 marks
                // the end of the title bar.
                int difference = Math.Abs((int)(current & 0xFF) - (int)(reference & 0xFF)) +
                                 Math.Abs((int)((current >> 8) & 0xFF) - (int)((reference >> 8) & 0xFF)) +
                                 Math.Abs((int)((current >> 16) & 0xFF) - (int)((reference >> 16) & 0xFF));
                if (difference <= 60) continue;
                double measured = y - frame.Top;
                // An edge found less than 28 DIPs down is treated as button artwork, and the
                // default height is used instead.
                return measured >= 28.0 * scale ? measured : Math.Round(48.0 * scale);
            }
        }
        finally { Win32.ReleaseDC(IntPtr.Zero, screen); }
        return Math.Round(48.0 * scale);
    }

    private static Rect? FromDwm(IntPtr hwnd, RECT window)
    {
        if (Win32.DwmGetWindowAttribute(hwnd, DwmwaCaptionButtonBounds, out RECT b,
                System.Runtime.InteropServices.Marshal.SizeOf<RECT>()) != 0) return null;
        double w = b.Right - b.Left, h = b.Bottom - b.Top;
        // Widths under 60 px and heights outside 16 to 80 px are rejected.
        if (w < 60 || h < 16 || h > 80) return null; // nonsense / no caption
        // DWM reports the bounds relative to the window, so they are offset by the window origin
        // to get screen coordinates.
        return new Rect(window.Left + b.Left, window.Top + b.Top, w, h);
    }

    private static Rect? FromAutomation(IntPtr hwnd, RECT window)
    {
        try
        {
            var root = AutomationElement.FromHandle(hwnd);
            var walker = TreeWalker.ControlViewWalker;
            var candidates = new List<Rect>();
            // Breadth-first, bounded in depth and node count — frames nest their
            // caption under several wrapper containers and a full tree walk of a
            // busy app window is far too slow.
            var frontier = new Queue<(AutomationElement, int)>();
            frontier.Enqueue((root, 0));
            int visited = 0;
            // The 400-node cap bounds the cost even when the depth limit allows a wide tree.
            while (frontier.Count > 0 && visited < 400)
            {
                var (el, depth) = frontier.Dequeue();
                visited++;
                for (var c = walker.GetFirstChild(el); c != null; c = walker.GetNextSibling(c))
                {
                    var r = c.Current.BoundingRectangle;
                    // A child counts as in the caption band if it starts within 90 px of the
                    // window top and ends within 420 px of its right edge.
                    bool atCaption = !r.IsEmpty && r.Top - window.Top < 90 && window.Right - r.Right < 420;
                    if (atCaption && c.Current.ControlType == ControlType.Button &&
                        r.Width is >= 24 and <= 90 && r.Height is >= 18 and <= 70)
                        candidates.Add(r);
                    // Keep descending while still in the caption band;
                    // outside it, stop — the caption is always near the root.
                    if (depth < 6 && (atCaption || r.IsEmpty || r.Top - window.Top < 120))
                        frontier.Enqueue((c, depth + 1));
                }
            }
            // Any automation exception returns null, so the caller falls back to DWM.
            return PickCaptionGroup(candidates, window);
        }
        catch { return null; }
    }

    private static Rect? PickCaptionGroup(List<Rect> buttons, RECT window)
    {
        // Rightmost buttons come first. A group may only start within 24 px of the window's right
        // edge.
        var unique = buttons.Distinct().OrderByDescending(b => b.Right).ToList();
        foreach (var rightmost in unique)
        {
            if (window.Right - rightmost.Right > 24) continue;
            var group = new List<Rect> { rightmost };
            foreach (var next in unique)
            {
                var last = group[^1];
                // The group grows leftward. Each button must match the previous one's top and
                // height within 3 px and end within 4 px of its left edge.
                if (Math.Abs(next.Top - last.Top) <= 3 && Math.Abs(next.Height - last.Height) <= 3 &&
                    Math.Abs(last.Left - next.Right) <= 4)
                    group.Add(next);
                if (group.Count == 3) break;
            }
            // Only an exact group of three buttons is accepted, and their union is returned.
            if (group.Count == 3)
                return Rect.Union(Rect.Union(group[0], group[1]), group[2]);
        }
        return null;
    }
}
