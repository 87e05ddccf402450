using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Harbor.Models;
using Harbor.Native;
using Harbor.Services;

namespace Harbor.Views;

// The dock's side of the desktop: settings, the Windows taskbar, its place on screen, when it
// shows, the search hotkey and the views that follow the licence.
public sealed partial class DockWindow
{
    private const int SearchHotkeyId = 1;
    private const int SPI_SETWORKAREA = 0x002F;

    private readonly AppBarService _appBar = new(3u);
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly DispatcherTimer _scenes = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>A display change arrives as a burst of messages; one re-placement follows the last.</summary>
    private readonly DispatcherTimer _replace = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private DisplayInfo _display = Displays.Resolve(null)!;
    private MenuBarWindow? _menuBar;
    private WindowButtonsController? _gems;
    private nint _hwnd;
    private uint _taskbarCreated;
    private string? _iconTheme;
    private bool _blend;
    private bool _away;
    private bool _fullscreen;

    /// <summary>"Alt+Space" while the search hotkey is registered; null when it is off or taken.</summary>
    public static string? ActiveSearchHotkey { get; private set; }

    /// <summary>How much of the bottom of the screen the visible dock covers, in DIPs.</summary>
    public double OccupiedHeight => _away || _fullscreen ? 0 : Lift + _bar.Height;

    private void OnSourceInitialized()
    {
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Clicks must leave the foreground with the app the user is working in, and the dock stays
        // out of Alt+Tab.
        var ex = Win32.GetWindowLongPtr(_hwnd, Win32.GWL_EXSTYLE).ToInt64();
        Win32.SetWindowLongPtr(_hwnd, Win32.GWL_EXSTYLE, (nint)(ex | Win32.WS_EX_NOACTIVATE | Win32.WS_EX_TOOLWINDOW));
        _taskbarCreated = Win32.RegisterWindowMessage("TaskbarCreated");
        System.Windows.Interop.HwndSource.FromHwnd(_hwnd)!.AddHook(WndProc);

        _poll.Tick += (_, _) => Poll();
        _scenes.Tick += (_, _) => SceneService.Tick(App.Settings, false);
        _replace.Tick += (_, _) => { _replace.Stop(); Reposition(); };
        ApplySettings();
    }

    private void OnShown()
    {
        AppCatalog.PreloadIcons(Dispatcher);
        _refresh.Start();
        _poll.Start();
        if (!Program.NoShell) _scenes.Start();
    }

    /// <summary>Applies every setting live; with reload the settings window's changes are saved first.</summary>
    public void ApplySettings(bool reload = false)
    {
        var settings = App.Settings;
        if (reload) SettingsService.Save(settings);
        // Blending is baked into the icons the catalog keeps, so it counts as a change of set.
        if (settings.ActiveIconTheme != _iconTheme || settings.BlendAppIcons != _blend)
        {
            (_iconTheme, _blend) = (settings.ActiveIconTheme, settings.BlendAppIcons);
            IconOverrides.Reset();
            AppCatalog.ResetIcons(Dispatcher);
        }
        _dark = SettingsWindow.IsDark;
        _bar.Background = new SolidColorBrush(_dark ? Color.FromArgb(176, 44, 44, 46) : Color.FromArgb(184, 248, 248, 250));
        _bar.BorderBrush = new SolidColorBrush(_dark ? Color.FromArgb(64, 255, 255, 255) : Color.FromArgb(160, 255, 255, 255));
        _display = Displays.Resolve(settings.Display)!;

        TakeShell();
        if (reload && !Program.NoShell) StartupService.Apply(settings.StartWithWindows);
        RegisterSearchHotkey();

        var pro = LicenseService.Current.IsPro;
        if (settings.ShowMenuBar && pro) (_menuBar ??= new MenuBarWindow()).Apply(_dark, _display);
        else
        {
            _menuBar?.Release();
            _menuBar = null;
        }
        if (settings.GemWindowButtons && pro)
        {
            if (_gems == null)
            {
                _gems = new WindowButtonsController(Dispatcher);
                _gems.Start();
            }
        }
        else
        {
            _gems?.Dispose();
            _gems = null;
        }

        Place();
        Refresh(rebuild: true);
    }

    /// <summary>The dock replaces the taskbar while the setting asks for it, outside --no-shell and --dev.</summary>
    private void TakeShell()
    {
        var take = App.Settings.HideWindowsTaskbar && !Program.NoShell && !App.DevMode;
        if (take && !Program.DockOwnsTaskbar)
        {
            App.Taskbar.Hide(App.Settings);
            // Ends Program's early hide without it showing the taskbar again.
            Program.DockOwnsTaskbar = true;
        }
        else if (!take && Program.DockOwnsTaskbar)
        {
            App.Taskbar.Restore(App.Settings);
            Program.DockOwnsTaskbar = false;
        }
    }

    private void RegisterSearchHotkey()
    {
        if (App.Settings.SearchHotkey == (ActiveSearchHotkey != null)) return;
        if (ActiveSearchHotkey != null)
        {
            Win32.UnregisterHotKey(_hwnd, SearchHotkeyId);
            ActiveSearchHotkey = null;
        }
        else if (Win32.RegisterHotKey(_hwnd, SearchHotkeyId, Win32.MOD_ALT | Win32.MOD_NOREPEAT, Win32.VK_SPACE))
            ActiveSearchHotkey = "Alt+Space";
        else
            Log.Info("Alt+Space is taken by another program; search stays on the dock");
    }

    /// <summary>Puts the window along the bottom of its display, in pixels, tall enough for a fully
    /// magnified icon, and reserves the bar's height while ReserveScreenSpace asks for it.</summary>
    private void Place()
    {
        if (_hwnd == nint.Zero) return;
        var settings = App.Settings;
        var scale = _display.Scale;
        var labels = settings.ShowLabels ? LabelHeight : 0;
        var pad = settings.IconSize * 0.2;
        // The resting bar is icon + 1.2·pad (+ labels); magnified icons rise above it, and 12 more
        // leave room for the bar's shadow. Icons of 48 at 1.8 give 6 + 11.52 + 86.4 + 12 ≈ 116,
        // 174 pixels at a scale of 1.5.
        var height = Lift + labels + pad * 1.2 + settings.IconSize * Math.Max(1, settings.Magnification) + 12;
        var heightPx = (int)Math.Ceiling(height * scale);
        Width = _display.PixelWidth / scale;
        Height = height;
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, _display.Left, _display.Bottom - heightPx,
            _display.PixelWidth, heightPx, Win32.SWP_NOACTIVATE);

        if (settings.ReserveScreenSpace)
            _appBar.Register(_hwnd, (int)Math.Ceiling((Lift + labels + settings.IconSize + pad * 1.2) * scale));
        else
            _appBar.Unregister();
    }

    /// <summary>After a display, DPI or work-area change, and after unlock: the display may be
    /// another one, or the same at another size or scale.</summary>
    private void Reposition()
    {
        _display = Displays.Resolve(App.Settings.Display)!;
        Place();
        _menuBar?.Apply(_dark, _display);
    }

    public void RecoverAfterUnlock() => Reposition();

    /// <summary>Hides the dock for a fullscreen app, and slides it away and back in the auto-hide
    /// and hide-when-covered modes.</summary>
    private void Poll()
    {
        var fullscreen = WindowTracker.IsFullscreenAppOnMonitorOf(_hwnd);
        if (fullscreen != _fullscreen)
        {
            _fullscreen = fullscreen;
            Visibility = fullscreen ? Visibility.Hidden : Visibility.Visible;
            _menuBar?.SetHiddenForFullscreen(fullscreen);
        }
        var settings = App.Settings;
        if (fullscreen || !(settings.AutoHideDock || settings.HideWhenCovered))
        {
            Slide(false);
            return;
        }

        Win32.GetCursorPos(out var pointer);
        var bar = BarRect();
        // Back when the pointer touches the bottom edge of the dock's display.
        var atEdge = pointer.Y >= _display.Bottom - 2 && pointer.X >= _display.Left && pointer.X < _display.Right;
        if (_away)
        {
            // Hidden for a covering window, the dock also comes back once nothing covers it.
            if (atEdge || !settings.AutoHideDock && !WindowTracker.ForegroundOverlaps(bar)) Slide(false);
            return;
        }
        // The pointer on the dock (a magnified icon rises above the bar) or at the edge, or anything
        // the dock opened, keeps it up.
        var held = atEdge || IsMouseOver || pointer.X >= bar.Left && pointer.X < bar.Right && pointer.Y >= bar.Top
                   || _menu?.IsOpen == true || _preview.IsVisible || _stack?.IsVisible == true;
        if (!held && (settings.AutoHideDock || WindowTracker.ForegroundOverlaps(bar)))
            Slide(true);
    }

    /// <summary>The resting bar and the strip below it, in screen pixels.</summary>
    private RECT BarRect()
    {
        var scale = _display.Scale;
        var left = _display.Left + (int)(Canvas.GetLeft(_bar) * scale);
        return new RECT
        {
            Left = left,
            Right = left + (int)(_bar.Width * scale),
            Top = _display.Bottom - (int)((Lift + _bar.Height) * scale),
            Bottom = _display.Bottom,
        };
    }

    private void Slide(bool away)
    {
        if (away == _away) return;
        _away = away;
        _slide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(away ? _canvas.ActualHeight : 0, TimeSpan.FromMilliseconds(away ? 220 : 160))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == Win32.WM_HOTKEY && wParam == SearchHotkeyId)
            ToggleSearch();
        else if (_taskbarCreated != 0 && msg == _taskbarCreated)
        {
            // Explorer restarted: its new taskbar is showing, and the app bars it knew are gone.
            if (Program.DockOwnsTaskbar) App.Taskbar.Hide(App.Settings);
            _menuBar?.ResetAppBar();
            _appBar.Forget();
            Place();
        }
        else if (_appBar.CallbackMessage != 0 && msg == _appBar.CallbackMessage && wParam.ToInt32() == Win32.ABN_POSCHANGED)
            _appBar.RequestUpdatePosition();
        else if (msg == Win32.WM_DISPLAYCHANGE || msg == Win32.WM_DPICHANGED
                 || msg == Win32.WM_SETTINGCHANGE && wParam == SPI_SETWORKAREA)
        {
            _replace.Stop();
            _replace.Start();
        }
        // The Windows app theme was switched; Auto follows it.
        else if (msg == Win32.WM_SETTINGCHANGE && App.Settings.Theme == DockTheme.Auto
                 && Marshal.PtrToStringUni(lParam) == "ImmersiveColorSet")
            ApplySettings();
        return nint.Zero;
    }

    /// <summary>App's cleanup: gives back what the dock holds in the shell; App restores the taskbar.</summary>
    public void ReleaseShell()
    {
        _refresh.Stop();
        _poll.Stop();
        _scenes.Stop();
        _replace.Stop();
        _hover.Stop();
        Stop();
        if (ActiveSearchHotkey != null)
        {
            Win32.UnregisterHotKey(_hwnd, SearchHotkeyId);
            ActiveSearchHotkey = null;
        }
        _appBar.Unregister();
        _menuBar?.Release();
        _menuBar = null;
        _gems?.Dispose();
        _gems = null;
    }
}
