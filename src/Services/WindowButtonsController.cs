using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Harbor.Views;
using Harbor.Native;

namespace Harbor.Services;

// Shows an overlay beside the caption buttons of the foreground window. Each layout is
// detected from the live button positions and remembered per app, window class, zoom state
// and DPI, so a window that comes back gets its overlay before the live detection finishes.
public sealed class WindowButtonsController : IDisposable
{
    /// <summary>
    /// Loaded once per process; every controller shares these, and the file is rewritten in full on
    /// each new layout.
    /// </summary>
    private static readonly Dictionary<string, Rect> LayoutCache = LoadLayouts();
    /// <summary>
    /// Kept only in memory, so remembered colours start empty on each run and only layouts come
    /// back from disk.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.Color> ColorByLayout = new();
    private static string LayoutsFile => Path.Combine(SettingsService.DataDirectory, "gem-layouts.json");

    private static Dictionary<string, Rect> LoadLayouts()
    {
        try
        {
            if (!File.Exists(LayoutsFile)) return new();
            // Each entry is saved as four numbers: X, Y, Width, Height.
            var saved = JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(LayoutsFile));
            // Entries of any other length are dropped rather than failing the whole load; a null
            // document gives an empty cache.
            return saved?.Where(p => p.Value.Length == 4)
                .ToDictionary(p => p.Key, p => new Rect(p.Value[0], p.Value[1], p.Value[2], p.Value[3])) ?? new();
        }
        catch (Exception ex) { Log.Error("Could not read the gem layouts", ex); return new(); }
    }

    private static void Remember(string key, Rect layout)
    {
        // An unchanged layout returns here so a window that keeps coming back does not rewrite the
        // file each time.
        if (LayoutCache.TryGetValue(key, out var have) && have == layout) return;
        LayoutCache[key] = layout;
        try
        {
            // The whole cache is written, not just the changed key, so the file always mirrors
            // memory after a successful save.
            var saved = LayoutCache.ToDictionary(
                p => p.Key, p => new[] { p.Value.X, p.Value.Y, p.Value.Width, p.Value.Height });
            File.WriteAllText(LayoutsFile, JsonSerializer.Serialize(saved));
        }
        catch (Exception ex) { Log.Error("Could not save the gem layouts", ex); }
    }

    // A layout is stored as an offset from the window's right edge and top; anything outside
    // these bounds is not a caption-button group and is neither trusted nor remembered.
    private static bool Plausible(Rect layout)
        => layout.X >= layout.Width                     // the group's edges are inside the window
        && layout.X <= 600
        && layout.Y >= -4 && layout.Y <= 90              // top of the group
        && layout.Width >= 40 && layout.Width <= 400
        && layout.Height >= 16 && layout.Height <= 90;

    /// <summary>
    /// Zoom state and DPI are part of the key because both move the caption buttons;
    /// "app.exe|Class|True|144" and "app.exe|Class|False|144" are stored apart.
    /// </summary>
    private static string LayoutKey(nint hwnd)
        => $"{WindowTracker.Describe(hwnd).ExeName}|{Win32.GetClassName(hwnd)}|{Win32.IsZoomed(hwnd)}|{Win32.GetDpiForWindow(hwnd)}";

    private readonly Dispatcher _dispatcher;
    private readonly Win32.WinEventProc _foregroundProc;
    private readonly Win32.WinEventProc _targetProc;
    private readonly DispatcherTimer _redetect;

    private WindowButtonsOverlay? _overlay;
    private nint _foregroundHook;
    private nint _targetHook;
    private nint _minimizeHook;
    private nint _target;
    private RECT _targetRect;
    private nint _targetMonitor;
    private Vector _offsetFromTopRight;
    private Size _groupSize;
    private bool _placed;
    private int _generation;

    public WindowButtonsController(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        // WinEvent callbacks can arrive outside the UI thread's normal flow, so foreground changes
        // are queued onto the dispatcher.
        _foregroundProc = (_, _, hwnd, _, _, _, _) =>
            _dispatcher.BeginInvoke(() => OnForeground(hwnd));
        // An exception escaping a WinEvent callback would cross back into native code, so it is
        // logged and swallowed here.
        _targetProc = (_, evt, hwnd, idObject, _, _, _) =>
        {
            try { OnTargetEvent(evt, hwnd, idObject); }
            catch (Exception ex) { Log.Error("Gem window event failed", ex); }
        };
        _redetect = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(90),
        };
        // One-shot: the timer stops itself, so several ScheduleDetect calls within 90 ms collapse
        // into a single Detect.
        _redetect.Tick += (_, _) => { _redetect.Stop(); Detect(); };
        _keepOnTop = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        _keepOnTop.Tick += (_, _) =>
        {
            var foreground = Win32.GetForegroundWindow();
            // Catches a foreground change the hook missed; _declined stops the same refused window
            // from being reprocessed every 500 ms.
            if (foreground != _target && foreground != _declined && foreground != nint.Zero
                && (_overlay is null || foreground != _overlay.Handle)
                && !_dragging && WindowTracker.IsTaskbarWindow(foreground))
            {
                Win32.GetWindowThreadProcessId(foreground, out uint pid);
                // Our own windows are skipped here, but still recorded as declined on the next
                // line.
                if (pid != Environment.ProcessId) OnForeground(foreground);
                if (_target != foreground) _declined = foreground;
                return;
            }
            // From here on only the tracked target matters: the overlay is restacked and its cover
            // state refreshed.
            if (!_placed || _target == nint.Zero || foreground != _target || _overlay is null) return;

            RefreshCovered();
            _overlay.RaiseToTop();

            // the title bar's color can change while the window stays put (theme, focus)
            if (_sampling || DateTime.UtcNow - _sampledAt < TimeSpan.FromSeconds(1)
                || !Win32.GetWindowRect(_overlay.Handle, out var area)) return;
            // At most one sample runs at a time and at most one per second.
            _sampling = true;
            _sampledAt = DateTime.UtcNow;
            // The overlay is captured so a result arriving after the overlay was replaced or
            // hidden is discarded by the check below.
            var overlay = _overlay;
            Task.Run(() => SampleBeside(area)).ContinueWith(t =>
            {
                _sampling = false;
                if (t.Status == TaskStatus.RanToCompletion && t.Result is { } color
                    && overlay == _overlay && _placed)
                    overlay.SetTitleBarColor(color);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        };
    }

    // Most apps reveal their window by raising and activating it right after creating it, so
    // watching the foreground is enough to see them - and cheap, because it is an event.
    public void Start()
    {
        // Start is idempotent; a second call does not add another hook.
        if (_foregroundHook != nint.Zero) return;
        _foregroundHook = Win32.SetWinEventHook(
            Win32.EVENT_SYSTEM_FOREGROUND, Win32.EVENT_SYSTEM_FOREGROUND,
            nint.Zero, _foregroundProc, 0, 0, 0);
        _keepOnTop.Start();   // still foreground, but the new window's topmost flag covered it
        // Handles whatever window is already in front, since the hook only reports later changes.
        OnForeground(Win32.GetForegroundWindow());
    }

    public void Dispose()
    {
        if (_foregroundHook != nint.Zero) Win32.UnhookWinEvent(_foregroundHook);
        _foregroundHook = nint.Zero;
        _keepOnTop.Stop();
        // A recheck still pending would put a new overlay up after the hooks are gone.
        _recheck?.Stop();
        Detach();
        _overlay?.Close();
        _overlay = null;
    }

    private void OnForeground(nint hwnd)
    {
        // Activating the overlay itself must not detach from the window it sits on.
        if (hwnd == nint.Zero || _overlay is not null && hwnd == _overlay.Handle) return;

        Win32.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == Environment.ProcessId)
        {
            _placed = false;   // the dashboard opened on top; keep gone, come back on its own
            _overlay?.HideOverlay();
            return;
        }
        if (hwnd == _target)
        {
            // The target coming back to front ends a minimize that produced no MINIMIZEEND event.
            if (!Win32.IsIconic(hwnd)) _minimizing = false;
            if (!_placed) Detect();
            return;
        }

        // Any other window replaces the current target, even if it later turns out not to qualify.
        Detach();

        if (!WindowTracker.IsTaskbarWindow(hwnd)) { ScheduleRecheck(hwnd); return; }
        // Hooking or reading an elevated or protected process is skipped unless this process is
        // elevated too.
        if (!Win32.SelfElevated && Win32.IsElevatedOrProtected(pid)) return;

        _target = hwnd;
        // Two hooks scoped to the target's process cover DESTROY through LOCATIONCHANGE and
        // MOVESIZESTART through MINIMIZEEND; events from its other windows are filtered in
        // OnTargetEvent.
        _targetHook = Win32.SetWinEventHook(
            Win32.EVENT_OBJECT_DESTROY, Win32.EVENT_OBJECT_LOCATIONCHANGE,
            nint.Zero, _targetProc, pid, 0, 0);
        _minimizeHook = Win32.SetWinEventHook(
            Win32.EVENT_SYSTEM_MOVESIZESTART, Win32.EVENT_SYSTEM_MINIMIZEEND,
            nint.Zero, _targetProc, pid, 0, 0);
        Detect();
    }

    private DispatcherTimer? _recheck;
    private nint _recheckWindow;
    private int _rechecks;

    // The foreground event can fire while the window is still being made visible, so a window
    // that does not qualify yet is checked again for a while instead of trusting that one read.
    private void ScheduleRecheck(nint hwnd)
    {
        // Only the latest window is rechecked; a new call restarts the count for the new one.
        _recheckWindow = hwnd;
        _rechecks = 0;
        if (_recheck is null)
        {
            _recheck = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(100),
            };
            _recheck.Tick += (_, _) =>
            {
                // Gives up after about 2 s (20 ticks of 100 ms) or once another window takes the
                // foreground.
                if (++_rechecks > 20 || Win32.GetForegroundWindow() != _recheckWindow)
                {
                    _recheck.Stop();
                    return;
                }
                if (!WindowTracker.IsTaskbarWindow(_recheckWindow)) return;
                _recheck.Stop();
                var revealed = _recheckWindow;
                // Cleared before OnForeground so a recheck that window schedules again starts from
                // a clean state.
                _recheckWindow = nint.Zero;
                OnForeground(revealed);
            };
        }
        _recheck.Stop();
        _recheck.Start();
    }

    private void Detach()
    {
        // Bumping the generation makes any Detect still awaiting its background work drop its
        // result.
        _generation++;
        _redetect.Stop();
        if (_targetHook != nint.Zero) Win32.UnhookWinEvent(_targetHook);
        if (_minimizeHook != nint.Zero) Win32.UnhookWinEvent(_minimizeHook);
        _targetHook = _minimizeHook = nint.Zero;
        _target = nint.Zero;
        _placed = false;
        _dragging = false;
        _minimizing = false;
        _overlay?.HideOverlay();
    }

    private readonly DispatcherTimer _keepOnTop;
    private nint _declined;          // passed and ignored - a shell window, or our own
    private bool _sampling;
    private DateTime _sampledAt;
    private static nint _lastCover;

    // While the target is in front, checks whether another window lies over the overlay:
    // z-order changes are not reported through WinEvents, so a GW_HWNDPREV walk decides it.
    private void RefreshCovered()
    {
        if (_overlay is null || _target == nint.Zero
            || !Win32.GetWindowRect(_overlay.Handle, out var area)) return;
        _overlay.SetCovered(IsCovered(_target, area, _overlay.Handle));
    }

    private static bool IsCovered(nint target, RECT area, nint overlay)
    {
        // The walk is capped at 500 windows so a very long or changing z-order cannot stall the UI
        // thread.
        int steps = 0;
        for (var hwnd = Win32.GetWindow(target, Win32.GW_HWNDPREV);
            hwnd != nint.Zero && steps++ < 500;
            hwnd = Win32.GetWindow(hwnd, Win32.GW_HWNDPREV))
        {
            if (hwnd == overlay || !Win32.IsWindowVisible(hwnd) || Win32.IsIconic(hwnd)) continue;
            Win32.GetWindowThreadProcessId(hwnd, out uint pid);
            if ((int)pid == Environment.ProcessId) continue;
            // cloaked windows report themselves visible but are not on screen
            if (Win32.DwmGetWindowAttribute(hwnd, Win32.DWMWA_CLOAKED, out int cloaked, 4) == Win32.S_OK
                && cloaked != 0) continue;
            // DWMWA_EXTENDED_FRAME_BOUNDS excludes drop shadows, which would otherwise count as
            // cover; GetWindowRect stands in where DWM will not answer
            if (Win32.DwmGetWindowAttribute(hwnd, Win32.DWMWA_EXTENDED_FRAME_BOUNDS,
                out RECT r, Marshal.SizeOf<RECT>()) != Win32.S_OK
                && !Win32.GetWindowRect(hwnd, out r)) continue;
            // Windows smaller than 160 by 60 are ignored as cover.
            if (r.Right - r.Left < 160 || r.Bottom - r.Top < 60) continue;
            // tooltips and popups are passing, not cover
            var cls = Win32.GetClassName(hwnd);
            if (cls == "tooltips_class32" || cls == "Xaml_WindowedPopupClass") continue;
            if (r.Left >= area.Right || r.Right <= area.Left
                || r.Top >= area.Bottom || r.Bottom <= area.Top) continue;

            // Logged only when the covering window changes, so the 500 ms check does not repeat
            // the same line.
            if (hwnd != _lastCover)
                Log.Info($"Gems covered by {Win32.GetClassName(hwnd)} ({pid})");
            _lastCover = hwnd;
            return true;
        }
        return false;
    }

    private void OnTargetEvent(uint evt, nint hwnd, int idObject)
    {
        // Both hooks report every window in the target's process; only the target's own window
        // object counts.
        if (hwnd != _target || idObject != Win32.OBJID_WINDOW) return;

        switch (evt)
        {
            case Win32.EVENT_OBJECT_DESTROY:
                Detach();
                break;
            case Win32.EVENT_SYSTEM_MINIMIZESTART:
            case Win32.EVENT_OBJECT_HIDE:
                // a hide is not a minimize, but it must not clear one that is under way
                _minimizing = evt == Win32.EVENT_SYSTEM_MINIMIZESTART || _minimizing;
                _redetect.Stop();
                _placed = false;
                _overlay?.HideOverlay();
                break;
            case Win32.EVENT_SYSTEM_MINIMIZEEND:
                _minimizing = false;
                ScheduleDetect();
                break;
            case Win32.EVENT_SYSTEM_MOVESIZESTART:
                _dragging = true;
                _placed = false;   // a drag does not tell us where the window arrived
                _overlay?.HideOverlay();
                break;
            case Win32.EVENT_SYSTEM_MOVESIZEEND:
                _dragging = false;
                _placed = false;   // a drag can also change size, which moves the buttons
                Detect();
                break;
            case Win32.EVENT_OBJECT_LOCATIONCHANGE:
                OnTargetMoved();
                break;
        }
    }

    private bool _dragging;
    private bool _minimizing;
    private System.Windows.Media.Color _lastTitleBar = System.Windows.Media.Colors.White;

    // Detection calls into the target process and can be slow, so a pure move on the same
    // monitor only shifts the overlay by the known offset.
    private void OnTargetMoved()
    {
        // Moves during a drag or minimize animation are ignored; MOVESIZEEND and MINIMIZEEND
        // trigger detection instead.
        if (_dragging || _minimizing) return;
        if (!Win32.GetWindowRect(_target, out var now)) return;
        // Any change in width or height means the buttons may sit elsewhere, so only a pure move
        // keeps the offset.
        bool resized = now.Right - now.Left != _targetRect.Right - _targetRect.Left
            || now.Bottom - now.Top != _targetRect.Bottom - _targetRect.Top;
        var monitor = Win32.MonitorFromWindow(_target, Win32.MONITOR_DEFAULTTONEAREST);
        bool sameMonitor = monitor == _targetMonitor;
        _targetMonitor = monitor;
        // Another monitor can mean another DPI, which changes the button sizes, so it also forces
        // detection.
        if (_placed && !resized && sameMonitor)
        {
            _targetRect = now;
            _overlay?.MoveTo(GroupRect(now));
            RefreshCovered();
            return;
        }
        _placed = false;
        _overlay?.HideOverlay();
        ScheduleDetect();
    }

    private void ScheduleDetect()
    {
        _redetect.Stop();
        _redetect.Start();
    }

    private async void Detect()
    {
        var hwnd = _target;
        // Taking a new generation here also invalidates any earlier Detect still running.
        var generation = ++_generation;
        if (hwnd == nint.Zero) return;
        // A minimized window has no title bar on screen to measure.
        if (_minimizing || Win32.IsIconic(hwnd)) { _overlay?.HideOverlay(); return; }
        if (Win32.IsHungAppWindow(hwnd))
        {
            // a hung window cannot be measured; hide and try again shortly
            _overlay?.HideOverlay();
            ScheduleDetect();
            return;
        }

        // A remembered layout for this kind of window puts the overlay down right away; the
        // live detection below confirms it or moves it to the right place.
        string? restoreKey = null;
        if (Win32.GetWindowRect(hwnd, out var before) && !Win32.IsIconic(hwnd)
            && !IsFullScreen(hwnd, before))
        {
            restoreKey = LayoutKey(hwnd);
            // A stored layout is an offset from the right edge: with a window right edge of 1900
            // and X 150, the group starts at 1750.
            if (LayoutCache.TryGetValue(restoreKey, out var cached) && Plausible(cached))
            {
                if (ColorByLayout.TryGetValue(restoreKey, out var remembered))
                    _lastTitleBar = remembered;
                // The provisional placement uses the window's rectangle from before the background
                // work.
                ShowAt(hwnd, new Rect(before.Right - cached.X, before.Top + cached.Y,
                    cached.Width, cached.Height), before);
            }
        }

        // Finding the buttons and sampling the title bar both run off the UI thread
        var (found, live) = await Task.Run(() =>
        {
            var r = CaptionButtons.Find(hwnd);
            var color = r is { } f
                ? SampleBeside(new RECT { Left = (int)f.Left, Top = (int)f.Top, Right = (int)f.Right, Bottom = (int)f.Bottom })
                    ?? SampleTitleBar(f)
                : (System.Windows.Media.Color?)null;
            return (r, color);
        });
        // The target changed or another Detect began while this one ran; its result no longer
        // applies.
        if (generation != _generation || hwnd != _target) return;

        if (found is not { } box || !Win32.GetWindowRect(hwnd, out var after) || Win32.IsIconic(hwnd)
            || IsFullScreen(hwnd, after))
        {
            _overlay?.HideOverlay();
            _placed = false;
            return;
        }

        // Converted to the same offset-from-right form the cache uses, so it holds for any window
        // position.
        var layout = new Rect(after.Right - box.X, box.Y - after.Top, box.Width, box.Height);

        // Only a layout measured while the window stayed put is remembered; if it moved in
        // the meantime, detect again where it is now.
        bool fresh = before.Left == after.Left && before.Top == after.Top
            && before.Right == after.Right && before.Bottom == after.Bottom;
        if (restoreKey is not null && fresh && Plausible(layout))
            Remember(restoreKey, layout);
        else if (!fresh)
            ScheduleDetect();

        if (live is { } fill)
        {
            _lastTitleBar = fill;
            if (restoreKey is not null) ColorByLayout[restoreKey] = fill;
        }

        ShowAt(hwnd, box, after);
    }

    private void ShowAt(nint hwnd, Rect rect, RECT window)
    {
        // Don't move the overlay while one of its buttons is held down; try again shortly.
        if (_overlay?.IsPressed == true) { ScheduleDetect(); return; }

        // Keep the group inside the work area: a maximized window's frame reaches above it.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (Win32.GetMonitorInfo(Win32.MonitorFromWindow(hwnd, Win32.MONITOR_DEFAULTTONEAREST), ref info)
            && rect.Top < info.rcWork.Top)
        {
            // Keeps the bottom edge where it was: a group from -8 to 32 with a work area top of 0
            // becomes 0 to 32, never shorter than 16.
            double bottom = rect.Bottom;
            rect.Y = info.rcWork.Top;
            rect.Height = Math.Max(16, bottom - rect.Y);
        }

        _targetRect = window;
        _targetMonitor = Win32.MonitorFromWindow(hwnd, Win32.MONITOR_DEFAULTTONEAREST);
        // The offset stored is from the window's right edge to the group's right edge, unlike the
        // cache key's right-to-left form.
        _offsetFromTopRight = new Vector(window.Right - rect.Right, rect.Top - window.Top);
        _groupSize = rect.Size;

        if (_overlay is null)
        {
            _overlay = new WindowButtonsOverlay();
            // If the overlay window is closed elsewhere, a new one is made on the next show.
            _overlay.Closed += (_, _) => _overlay = null;
        }
        var style = Win32.GetWindowLongPtr(hwnd, Win32.GWL_STYLE).ToInt64();
        _overlay.ShowOver(hwnd, rect, _lastTitleBar,
            (style & Win32.WS_MINIMIZEBOX) != 0,
            (style & Win32.WS_MAXIMIZEBOX) != 0);
        _placed = true;
        RefreshCovered();
    }

    // A window that covers its whole monitor without being maximized counts as full screen.
    private static bool IsFullScreen(nint hwnd, RECT window)
    {
        // A maximized window covers its monitor's work area but is not treated as full screen.
        if (Win32.IsZoomed(hwnd)) return false;

        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!Win32.GetMonitorInfo(Win32.MonitorFromWindow(hwnd, Win32.MONITOR_DEFAULTTONEAREST), ref info))
            return false;

        var fullScreen = info.rcMonitor;
        return window.Left <= fullScreen.Left && window.Top <= fullScreen.Top
            && window.Right >= fullScreen.Right && window.Bottom >= fullScreen.Bottom;
    }

    /// <summary>
    /// Rebuilds the group from the remembered offset and size: a window right edge of 1900, offset
    /// X 10 and width 140 give a left edge of 1750.
    /// </summary>
    private Rect GroupRect(RECT window)
    {
        return new Rect(
            window.Right - _offsetFromTopRight.X - _groupSize.Width,
            window.Top + _offsetFromTopRight.Y,
            _groupSize.Width,
            _groupSize.Height);
    }

    // The title bar's color just left of the given rectangle. Only an answer when every
    // readable point agrees; otherwise null.
    private static System.Windows.Media.Color? SampleBeside(RECT o)
    {
        int height = o.Bottom - o.Top;
        var points = new[]
        {
            (o.Left - 3, o.Top + 3),
            (o.Left - 3, o.Top + height / 2),
            (o.Left - 3, o.Bottom - 3),
            (o.Left - 10, o.Top + height / 2)
        };

        var dc = Win32.GetDC(nint.Zero);
        try
        {
            // Points off screen read CLR_INVALID and are skipped; Distinct leaves one entry only
            // if all readable points match.
            var samples = points.Select(p => Win32.GetPixel(dc, p.Item1, p.Item2))
                .Where(c => c != Win32.CLR_INVALID).Distinct().ToList();

            if (samples.Count != 1) return null;
            uint c = samples[0];
            // GetPixel returns COLORREF, laid out as 0x00BBGGRR, hence red in the low byte.
            return System.Windows.Media.Color.FromRgb((byte)c, (byte)(c >> 8), (byte)(c >> 16));
        }
        finally { Win32.ReleaseDC(nint.Zero, dc); }
    }

    // The title bar's color around the buttons: the median by brightness of the readable
    // points, so a stray pixel on a glyph or shadow does not decide it; white when none reads.
    private static System.Windows.Media.Color SampleTitleBar(System.Windows.Rect b)
    {
        var points = new[]
        {
            (b.Left + 3, b.Top + 3),
            (b.Right - 3, b.Top + 3),
            (b.Left + 3, b.Bottom - 3),
            (b.Right - 3, b.Bottom - 3),
            (b.Left + b.Width / 3, b.Top + 3),
            (b.Left + 2 * b.Width / 3, b.Bottom - 3),
            (b.Left - 4, b.Top + b.Height / 2)
        };

        var dc = Win32.GetDC(nint.Zero);
        try
        {
            var samples = points
                .Select(p => Win32.GetPixel(dc, (int)p.Item1, (int)p.Item2))
                .Where(c => c != Win32.CLR_INVALID)
                .Select(c => System.Windows.Media.Color.FromRgb(
                    (byte)c, (byte)(c >> 8), (byte)(c >> 16)))
                .OrderBy(c => c.R + c.G + c.B)
                .ToList();

            // With seven readable points, index 3 is the median by brightness.
            return samples.Count == 0 ? System.Windows.Media.Colors.White : samples[samples.Count / 2];
        }
        finally { Win32.ReleaseDC(nint.Zero, dc); }
    }
}
