/*
 * Runs a top-of-screen bar that follows the focused window and shows the clock, keyboard layout,
 * battery, network, volume and now-playing media. The constructor wires events but does no
 * placement until SourceInitialized supplies the native handle, which Place needs before it can
 * position the bar and reserve space through _appBar. Apply must then be called to set colours and
 * the target display, subscribe to media once and start the one-second timer. A foreground
 * WinEvent hook and each timer tick both feed UpdateActiveApp, which sets _activeWindow and
 * _activeApp; the menus and the traffic-light gems act on that shared state. Release undoes the
 * subscriptions and hooks before closing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Harbor.Models;
using Harbor.Native;
using Harbor.Services;

namespace Harbor.Views;

public partial class MenuBarWindow : Window
{
    /// <summary>
    /// Height in device-independent units; Place converts it to physical pixels using the display
    /// scale.
    /// </summary>
    public const double BarHeight = 28;

    /// <summary>
    /// Reserves screen space along the top edge, so maximized windows stop below the bar.
    /// </summary>
    private readonly AppBarService _appBar = new(Win32.ABE_TOP);
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Kept in a field so the delegate stays alive for as long as native code holds a pointer to it
    /// through the hook; a local lambda could be collected while the hook still calls it.
    /// </summary>
    private readonly Win32.WinEventProc _foregroundProc;
    /// <summary>
    /// Zero until SourceInitialized runs; Place returns early while it is zero.
    /// </summary>
    private nint _hwnd;
    private nint _foregroundHook;
    private bool _hiddenForFullscreen;
    private bool _mediaSubscribed;
    /// <summary>
    /// Guards Refresh against starting a second background status read while one is still awaiting.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Starts as whatever Displays.Resolve gives for null and is replaced by the display passed to
    /// Apply.
    /// </summary>
    private DisplayInfo _display = Displays.Resolve(null);

    /// <summary>
    /// The window the bar currently describes; zero means the desktop or nothing yet, which hides
    /// the gems.
    /// </summary>
    private nint _activeWindow;
    private AppWindow? _activeApp; // owns the currently focused window; null = desktop
    private NetworkKind _network = NetworkKind.Other;
    /// <summary>
    /// MinValue makes the first Refresh query the network, and OnNetworkChanged resets it to force
    /// a fresh query.
    /// </summary>
    private DateTime _networkCheckedAt = DateTime.MinValue;
    /// <summary>
    /// Static and case-insensitive by path, so every bar instance shares it, and a null result for
    /// a missing file is cached too and never retried.
    /// </summary>
    private static readonly Dictionary<string, string?> DescriptionCache = new(StringComparer.OrdinalIgnoreCase);

    // Traffic-light gems — real, clickable buttons for the focused window.
    private readonly List<(FrameworkElement Cell, System.Windows.Shapes.Path Glyph)> _gems = new();
    /// <summary>
    /// Kept apart from _gems so UpdateWindowGems can enable or disable these two from the window's
    /// style bits; the close gem is never disabled there.
    /// </summary>
    private FrameworkElement? _minimizeGem;
    private FrameworkElement? _maximizeGem;
    private const double GemSize = 13;

    public MenuBarWindow()
    {
        // Gems are built right after InitializeComponent because BuildWindowGems fills the
        // WindowGems panel declared in XAML.
        InitializeComponent();
        BuildWindowGems();

        // A provisional size on the primary screen; Place replaces it with the resolved display's
        // size once the handle exists.
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = BarHeight;

        // WinEvent callbacks only supply the window handle here; the update is posted to the
        // dispatcher so UI elements are touched on the UI thread.
        _foregroundProc = (_, _, hwnd, _, _, _, _) =>
            Dispatcher.BeginInvoke(new Action(() => UpdateActiveApp(hwnd)));

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Refresh();

        // Style changes and hooks need the native handle, which exists only from this event
        // onward.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // WS_EX_TOOLWINDOW keeps the bar out of the taskbar and Alt+Tab, and WS_EX_NOACTIVATE
            // keeps clicks from taking focus, so the foreground window stays the one the menus act
            // on.
            var ex = Win32.GetWindowLongPtr(_hwnd, Win32.GWL_EXSTYLE).ToInt64();
            Win32.SetWindowLongPtr(_hwnd, Win32.GWL_EXSTYLE,
                new nint(ex | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE));
            // WndProc sees the app-bar callback message that tells the bar to recompute its
            // reserved position.
            System.Windows.Interop.HwndSource.FromHwnd(_hwnd)!.AddHook(WndProc);
            // Hooks only EVENT_SYSTEM_FOREGROUND for all processes and threads; flags 0 means
            // out-of-context delivery, so no code is injected into other processes.
            _foregroundHook = Win32.SetWinEventHook(Win32.EVENT_SYSTEM_FOREGROUND, Win32.EVENT_SYSTEM_FOREGROUND,
                nint.Zero, _foregroundProc, 0, 0, 0);
            Place();
        };

        // A DPI change alters the scale, and with it the physical height and the width in DIPs, so
        // the bar is placed again.
        DpiChanged += (_, _) => Place();

        // The user cannot maximize a frameless window, but keep this guard anyway.
        StateChanged += (_, _) =>
        {
            if (WindowState != WindowState.Maximized)
                return;
            // Returning to Normal before Place lets SetWindowPos restore the bar's own thin
            // rectangle.
            WindowState = WindowState.Normal;
            Place();
        };

        // These are static events; Release must unsubscribe them or the bar stays referenced after
        // it closes.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
    }

    /// <summary>
    /// Safe to call again on theme or display changes: media is subscribed only once, and each call
    /// re-places, refreshes and restarts the timer.
    /// </summary>
    public void Apply(bool dark, DisplayInfo display)
    {
        _display = display;
        // The bar brushes are about 78% opaque (alpha 200), while the border and hover tints are
        // faint overlays of white on dark or black on light.
        Resources["MenuBarBackground"] = Brush(dark ? Color.FromArgb(200, 30, 30, 32) : Color.FromArgb(200, 244, 244, 246));
        Resources["MenuBarBorder"] = Brush(dark ? Color.FromArgb(48, 255, 255, 255) : Color.FromArgb(26, 0, 0, 0));
        Resources["MenuBarText"] = Brush(dark ? Colors.White : Color.FromRgb(28, 28, 30));
        Resources["ItemHover"] = Brush(dark ? Color.FromArgb(48, 255, 255, 255) : Color.FromArgb(28, 0, 0, 0));

        if (!_mediaSubscribed)
        {
            _mediaSubscribed = true;
            MediaService.Changed += OnMediaChanged;
            _ = MediaService.StartAsync();
        }

        // A bar hidden for a fullscreen app is not shown again here; SetHiddenForFullscreen(false)
        // shows it.
        if (!IsVisible && !_hiddenForFullscreen)
            Show();
        Place();
        Refresh();
        ShowMedia(MediaService.Current);
        // Seeds the app name from whatever already has focus, since the hook only reports later
        // changes.
        UpdateActiveApp(Win32.GetForegroundWindow());
        _timer.Start();
    }

    /// <summary>
    /// Media events can arrive off the UI thread, so the display update is marshalled to the
    /// dispatcher.
    /// </summary>
    private void OnMediaChanged(NowPlaying? media)
        => Dispatcher.BeginInvoke(new Action(() => ShowMedia(media)));

    /// <summary>A menu bar pinned over a fullscreen app would cover the app itself, so the bar
    /// is hidden while a fullscreen window owns the monitor.</summary>
    public void SetHiddenForFullscreen(bool hidden)
    {
        // Repeated calls with the same state do nothing, which avoids needless re-registration of
        // the app bar.
        if (hidden == _hiddenForFullscreen)
            return;
        _hiddenForFullscreen = hidden;
        // Hidden rather than Collapsed; Place on reshow re-registers the reserved space.
        Visibility = hidden ? Visibility.Hidden : Visibility.Visible;
        if (!hidden)
            Place();
    }

    public void ResetAppBar()
    {
        // Drops the app-bar registration state so the following Place registers from scratch.
        _appBar.Forget();
        Place();
    }

    public void Release()
    {
        // Timer and event handlers stop first so no Refresh or UpdateActiveApp runs against a
        // window that is being closed.
        _timer.Stop();
        MediaService.Changed -= OnMediaChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        _appBar.Unregister();
        if (_foregroundHook != nint.Zero)
            Win32.UnhookWinEvent(_foregroundHook);
        _foregroundHook = nint.Zero;
        Close();
    }

    private void Place()
    {
        // Before SourceInitialized there is no handle to position or register.
        if (_hwnd == nint.Zero)
            return;
        // Physical pixel height, rounded up so the bar is never shorter than 28 DIPs; at scale
        // 1.25 that is ceil(35.0) = 35 px.
        var height = (int)Math.Ceiling(BarHeight * _display.Scale);
        // WPF width is in DIPs, so a 2560 px display at scale 1.25 gives 2048.
        Width = _display.PixelWidth / _display.Scale;
        Height = BarHeight;
        // Positions in physical pixels on the resolved display and keeps the bar topmost without
        // activating it.
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST,
            _display.Left, _display.Top, _display.PixelWidth, height,
            Win32.SWP_NOACTIVATE);
        // Registered with the same pixel height that was just set, so the reserved band matches
        // the bar.
        _appBar.Register(_hwnd, height);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // CallbackMessage is zero until the app bar is registered, so the check skips that case;
        // handled is left false so WPF keeps processing every message.
        if (_appBar.CallbackMessage != 0 && msg == _appBar.CallbackMessage && wParam.ToInt32() == Win32.ABN_POSCHANGED)
            _appBar.RequestUpdatePosition();
        return nint.Zero;
    }

    /// <summary>
    /// async void because it runs from the timer tick and UI events; the try/finally keeps
    /// _refreshing from sticking if a status read throws.
    /// </summary>
    private async void Refresh()
    {
        var now = DateTime.Now;
        // For example "Tue 4 Mar   14:05" in the current culture's format; the clock updates every
        // tick even while a status read is in flight.
        ClockText.Text = $"{now:ddd d MMM}   {now:t}";
        UpdateKeyboard();
        // The foreground window changes without a timer tick; this is the fallback if the event hook missed one.
        var foreground = Win32.GetForegroundWindow();
        if (foreground != _activeWindow)
            UpdateActiveApp(foreground);

        // Cheap local reads stay on the tick; the calls below ask the OS and must not block the bar.
        if (_refreshing)
            return;
        _refreshing = true;
        try
        {
            // The network is polled at most once every 15 seconds, unless OnNetworkChanged resets
            // the timestamp.
            var checkNetwork = DateTime.UtcNow - _networkCheckedAt > TimeSpan.FromSeconds(15);
            // Battery, network and volume are read together on a thread-pool thread; after the
            // await the code resumes on the UI thread, so the labels can be set directly.
            var (battery, network, volume) = await Task.Run(() => (
                SystemStatus.Battery(),
                checkNetwork ? SystemStatus.Network() : (NetworkKind?)null,
                SystemStatus.Volume()));
            // A null network means it was not polled this time, so the last known _network is
            // reused.
            if (network != null)
            {
                _network = network.Value;
                _networkCheckedAt = DateTime.UtcNow;
            }
            ApplyStatus(battery, _network, volume);
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Resetting the timestamp to MinValue forces the next Refresh, run immediately, to query the
    /// network.
    /// </summary>
    private void OnNetworkChanged(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(new Action(() => { _networkCheckedAt = DateTime.MinValue; Refresh(); }));

    /// <summary>
    /// Rebuilds the status tooltip from scratch on each call, one line per status entry joined with
    /// newlines.
    /// </summary>
    private void ApplyStatus((bool Present, int Percent, bool Charging) battery, NetworkKind network,
        (float Level, bool Muted)? volume)
    {
        var tip = new List<string>();

        // Without a battery the item collapses and adds no tooltip line.
        BatteryItem.Visibility = battery.Present ? Visibility.Visible : Visibility.Collapsed;
        if (battery.Present)
        {
            BatteryText.Text = $"{battery.Percent} %";
            tip.Add(battery.Charging ? $"Battery {battery.Percent} %, charging" : $"Battery {battery.Percent} %");
            // One battery glyph per ten percent, like the native indicator.
            var level = Math.Clamp(battery.Percent / 10, 0, 10);
            // Charging and discharging glyph runs start at different code points, and the level is
            // added as an offset into the run.
            BatteryGlyph.Text = ((char)((battery.Charging ? 0xEBAB : 0xEBA0) + level)).ToString();
        }

        NetworkGlyph.Text = network == NetworkKind.Ethernet ? "\uE839" : "\uE701";
        // Disconnected shows the non-ethernet glyph dimmed to 35% rather than a separate glyph.
        NetworkGlyph.Opacity = network == NetworkKind.None ? 0.35 : 1;
        tip.Add(network switch
        {
            NetworkKind.None => "Not connected",
            NetworkKind.WiFi => "Wi-Fi connected",
            NetworkKind.Ethernet => "Ethernet connected",
            _ => "Connected",
        });

        // With no volume reading the glyph keeps its previous value and the tooltip has no volume
        // line.
        if (volume != null)
        {
            var (scalar, muted) = volume.Value;
            // Muted speaker, then speaker with one to three waves.
            VolumeGlyph.Text = muted || scalar < 0.005f ? "\uE74F" :
                scalar < 0.34f ? "\uE993" : scalar < 0.67f ? "\uE994" : "\uE995";
            // The scalar is shown as a whole percent, so 0.456 reads "Volume 46 %".
            tip.Add(muted ? "Sound muted" : $"Volume {scalar * 100:0} %");
        }

        tip.Add("Click for Quick Settings · scroll for volume · right-click to mute");
        StatusTip.Content = string.Join("\n", tip);
    }

    /// <summary>Shows the app that owns the newly focused window; the desktop gets its own entry.</summary>
    private void UpdateActiveApp(nint hwnd)
    {
        // A null handle comes from moments with no foreground window; the previous app is kept.
        if (hwnd == nint.Zero)
            return;
        Win32.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == Environment.ProcessId)
            return; // Harbor's own windows must not change what the menu shows
        var cls = Win32.GetClassName(hwnd);
        // These are the desktop's shell window classes; focus on them means the desktop is active.
        if (cls is "Progman" or "WorkerW")
        {
            // Clearing _activeWindow hides the gems and makes the app menu offer desktop actions.
            _activeWindow = nint.Zero;
            _activeApp = null;
            AppName.Text = "Desktop";
            WindowItem.Visibility = Visibility.Collapsed;
            // The Go menu is offered on the desktop as well as in File Explorer windows.
            GoItem.Visibility = Visibility.Visible;
            UpdateKeyboard();
            UpdateWindowGems();
            return;
        }

        // The taskbar and the shell's flyouts do not take over the menu.
        if (cls is "Shell_TrayWnd" or "Windows.UI.Core.CoreWindow" or "XamlExplorerHostIslandWindow")
            return;

        var window = WindowTracker.Describe(hwnd);
        _activeWindow = hwnd;
        _activeApp = window;
        var app = AppCatalog.Find(window.Aumid, window.ExeName);
        // Name fallbacks in order: the catalog name, the executable's file description, then the
        // window title.
        AppName.Text = app?.Name ?? Describe(window.ExePath) ?? window.Title;
        WindowItem.Visibility = Visibility.Visible;
        // CabinetWClass is the File Explorer window class, the only app window that gets the Go
        // menu.
        GoItem.Visibility = cls == "CabinetWClass" ? Visibility.Visible : Visibility.Collapsed;
        UpdateKeyboard();
        UpdateWindowGems();
    }

    /// <summary>Shows the input language of whichever window has focus. Hidden when the setting is
    /// off or only one language is installed.</summary>
    private void UpdateKeyboard()
    {
        // Reads the layout of the current foreground window rather than _activeWindow, so it also
        // runs on every timer tick.
        var layout = App.Settings.MenuBarKeyboard && KeyboardLayouts.Several
            ? KeyboardLayouts.For(Win32.GetForegroundWindow())
            : null;
        KeyboardItem.Visibility = layout == null ? Visibility.Collapsed : Visibility.Visible;
        if (layout != null)
        {
            KeyboardText.Text = layout.Value.Code;
            KeyboardTip.Content = $"{layout.Value.Name} · click to switch (Win+Space)";
        }
    }

    /// <summary>The file description of an executable ("Microsoft OneDrive", "Microsoft Edge").
    /// The version resource is read once per executable, never on the refresh tick.</summary>
    private static string? Describe(string? exePath)
    {
        // A null path gives null without touching the cache.
        if (exePath == null)
            return null;
        if (DescriptionCache.TryGetValue(exePath, out var cached))
            return cached;
        string? description = null;
        // A missing file is cached as null, so AppName falls back to the window title.
        if (File.Exists(exePath))
        {
            var name = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).FileDescription;
            // A blank description falls back to the file name, so "C:\Tools\foo.exe" without one
            // gives "foo".
            description = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(exePath) : name.Trim();
        }
        DescriptionCache[exePath] = description;
        return description;
    }

    private static System.Windows.Media.SolidColorBrush Brush(Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // Frozen brushes are read-only and can be shared, which suits resources that are replaced
        // but never edited.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Null when the main window is not a DockWindow, in which case the ?. calls below do nothing.
    /// </summary>
    private static DockWindow? Dock => System.Windows.Application.Current.MainWindow as DockWindow;

    /// <summary>A real menu below the clicked item, in the bar's own palette.</summary>
    private System.Windows.Controls.ContextMenu Menu(FrameworkElement anchor) => new()
    {
        PlacementTarget = anchor,
        Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        VerticalOffset = 3,
    };

    /// <summary>A menu row; a check state puts a checkmark slot in the item's Icon position,
    /// and a failing action is logged instead of taking the bar down.</summary>
    private static System.Windows.Controls.MenuItem Item(string header, Action action, string? gesture = null,
        bool enabled = true, bool? check = null)
    {
        // An empty gesture string leaves the shortcut column blank rather than showing null.
        var item = new System.Windows.Controls.MenuItem
        {
            Header = header,
            InputGestureText = gesture ?? "",
            IsEnabled = enabled,
        };
        // Only a non-null check adds an Icon; Open uses the presence of any Icon to pad the other
        // rows.
        if (check is { } on)
            item.Icon = CheckGlyph(on);
        item.Click += (_, _) =>
        {
            // Exceptions are logged and swallowed so a failing action cannot escape the click
            // handler.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error($"Menu bar action '{header}' failed", ex);
            }
        };
        return item;
    }

    /// <summary>Menu item glyph: Segoe Fluent's checkmark, or a same-width empty slot so items stay
    /// aligned when a sibling has the mark.</summary>
    private static System.Windows.Controls.TextBlock CheckGlyph(bool on) => new()
    {
        Text = on ? "\uE73E" : "",
        FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontSize = 12,
        Width = 16,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Once any row carries a checkmark slot, the other rows get an empty one so the
    /// headers line up.</summary>
    private static void Open(System.Windows.Controls.ContextMenu menu)
    {
        // Separators are skipped by OfType, so only MenuItems get padding.
        var items = menu.Items.OfType<System.Windows.Controls.MenuItem>().ToList();
        if (items.Any(i => i.Icon != null))
            foreach (var item in items.Where(i => i.Icon == null))
                item.Icon = CheckGlyph(false);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Cancel is the default button, so pressing Enter does not confirm a restart or shutdown.
    /// </summary>
    private static bool Confirm(string question, string action)
        => System.Windows.MessageBox.Show(question, "Harbor", System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.Cancel) == System.Windows.MessageBoxResult.OK;

    /// <summary>The main menu — shutdown, restart, sleep, sign out and lock all live here rather
    /// than each being a separate bar item.</summary>
    private void Logo_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var menu = Menu(LogoItem);
        menu.Items.Add(Item("About This PC", SystemActions.AboutThisPc));
        menu.Items.Add(new System.Windows.Controls.Separator());
        // Does nothing when the dock is not the main window.
        menu.Items.Add(Item("Harbor Settings…", () => Dock?.OpenSettings()));
        menu.Items.Add(Item("System Settings…", SystemActions.Settings, "Win+I"));
        menu.Items.Add(Item("Task Manager…", SystemActions.TaskManager, "Ctrl+Shift+Esc"));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(Item("Sleep", SystemActions.Sleep));
        // Restart, shut down and sign out each ask first; sleep and lock run straight away.
        menu.Items.Add(Item("Restart…", () =>
        {
            if (Confirm("Restart your PC now? Open apps will be asked to close.", "Restart"))
                SystemActions.Restart();
        }));
        menu.Items.Add(Item("Shut Down…", () =>
        {
            if (Confirm("Shut down your PC now? Open apps will be asked to close.", "Shut Down"))
                SystemActions.ShutDown();
        }));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(Item("Lock Screen", SystemActions.Lock, "Win+L"));
        menu.Items.Add(Item("Sign Out…", () =>
        {
            if (Confirm("Sign out now? Open apps will be asked to close.", "Sign Out"))
                SystemActions.SignOut();
        }));
        // Open pads icons and shows the menu; nothing shows until this call.
        Open(menu);
    }

    /// <summary>The focused app owns the rest of the bar. Its own menu bar already houses Settings,
    /// Window, Help and the app-specific commands, so Harbor's menu covers what the app cannot know
    /// about: the desktop, pinning, visibility and the app's own lifecycle.</summary>
    private void App_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var menu = Menu(AppItem);
        // A null _activeApp means the desktop is focused.
        if (_activeApp is not { } app)
        {
            // A bare desktop is still something to act on: open a window, or reveal what is hidden.
            menu.Items.Add(Item("New File Explorer Window", () => SystemActions.Open("explorer.exe"), "Win+E"));
            menu.Items.Add(Item("Show All Windows", WindowActions.ShowAll));
            Open(menu);
            return;
        }

        // Uses the label already shown on the bar, so menu text matches what the user sees.
        var name = AppName.Text;
        // The catalog's pin path is preferred, for apps whose launch target is not the exe, with
        // the exe path as fallback.
        var pinPath = AppCatalog.Find(app.Aumid, app.ExeName)?.PinPath ?? app.ExePath;
        if (pinPath != null)
        {
            // The pinned state is read once when the menu opens; the click toggles from that
            // snapshot.
            var pinned = App.Settings.PinnedApps.Any(p => p.Path.Equals(pinPath, StringComparison.OrdinalIgnoreCase));
            // A checkmark instead of the item switching title.
            menu.Items.Add(Item("Keep in Dock",
                () => { if (pinned) Dock?.RemovePin(pinPath); else Dock?.AddPin(new PinnedApp { Name = name, Path = pinPath }); },
                check: pinned));
        }
        // Only offered when the executable exists on disk.
        if (app.ExePath != null && File.Exists(app.ExePath))
            menu.Items.Add(Item("Show in File Explorer", () => WindowActions.ShowInExplorer(app.ExePath)));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(Item($"Hide {name}", () => WindowActions.HideApp(app)));
        menu.Items.Add(Item("Hide Others", () => WindowActions.HideOthers(app)));
        menu.Items.Add(Item("Show All", WindowActions.ShowAll));
        menu.Items.Add(new System.Windows.Controls.Separator());
        // Alt+F4 is shown as the usual shortcut text for quitting.
        menu.Items.Add(Item($"Quit {name}", () => WindowActions.QuitApp(app), "Alt+F4"));

        Open(menu);
    }

    /// <summary>The Window menu (Minimize / Maximize / Center), extended with snapping, moving
    /// between screens, keep-on-top and the app's other windows.</summary>
    private void Window_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The handle is captured now so the menu still targets this window if focus changes while
        // the menu is open.
        var hwnd = _activeWindow;
        if (hwnd == nint.Zero || !Win32.IsWindow(hwnd))
            return; // no menu for a window that has just closed
        var menu = Menu(WindowItem);
        // The label depends on the maximized state at open time, and the handle is toggled either
        // way.
        var zoomed = Win32.IsZoomed(hwnd);
        menu.Items.Add(Item("Minimize", () => WindowActions.Minimize(hwnd), "Win+↓"));
        menu.Items.Add(Item(zoomed ? "Restore Size" : "Fill Screen", () => WindowActions.ToggleMaximize(hwnd), "Win+↑"));
        menu.Items.Add(Item("Center", () => WindowActions.Center(hwnd)));
        menu.Items.Add(new System.Windows.Controls.Separator());
        // Snapping and moving take no handle, so the target window is activated first.
        menu.Items.Add(Item("Tile Left", () => { WindowActions.Activate(hwnd); WindowActions.SnapLeft(); }, "Win+←"));
        menu.Items.Add(Item("Tile Right", () => { WindowActions.Activate(hwnd); WindowActions.SnapRight(); }, "Win+→"));
        // Only offered when more than one display exists.
        if (Displays.All().Count > 1)
            menu.Items.Add(Item("Move to Next Screen", () => { WindowActions.Activate(hwnd); WindowActions.MoveToNextScreen(); }, "Win+Shift+→"));
        menu.Items.Add(new System.Windows.Controls.Separator());
        // Real topmost flag on the window, unlike the dock's own always-on-top preference.
        menu.Items.Add(Item("Keep on Top", () => WindowActions.ToggleKeepOnTop(hwnd),
            check: WindowActions.IsKeptOnTop(hwnd)));
        // The list appears only when the app owns more than one window, capped at 12 entries, with
        // the current one checked.
        if (_activeApp is { } owner && WindowActions.WindowsOf(owner) is { Count: > 1 } windows)
        {
            menu.Items.Add(new System.Windows.Controls.Separator());
            foreach (var window in windows.Take(12))
            {
                var title = string.IsNullOrWhiteSpace(window.Title) ? AppName.Text : window.Title;
                // Titles over 60 characters are cut to 57 plus an ellipsis, 58 characters in
                // total.
                menu.Items.Add(Item(title.Length > 60 ? title[..57] + "…" : title,
                    () => WindowActions.Activate(window.Handle), check: window.Handle == hwnd));
            }
        }
        Open(menu);
    }

    private void Go_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Captured so a later focus change does not redirect navigation to another window.
        var explorer = _activeWindow;
        var menu = Menu(GoItem);
        foreach (var (name, location) in ExplorerNavigation.Places)
            menu.Items.Add(Item(name, () => ExplorerNavigation.Go(explorer, location)));
        Open(menu);
    }

    private void BuildWindowGems()
    {
        // Close, minimize and maximize go left to right; each gem reads _activeWindow at click
        // time, not at build time.
        WindowGems.Children.Add(MakeGem(Color.FromRgb(0xFF, 0x5F, 0x57), Color.FromRgb(0xD9, 0x3B, 0x32), WindowButtonsOverlay.Close(GemSize), "Close window",
            () => WindowActions.Close(_activeWindow)));
        _minimizeGem = MakeGem(Color.FromRgb(0xFE, 0xBC, 0x2E), Color.FromRgb(0xD6, 0x95, 0x18), WindowButtonsOverlay.Minimize(GemSize), "Minimize",
            () => WindowActions.Minimize(_activeWindow));
        WindowGems.Children.Add(_minimizeGem);
        _maximizeGem = MakeGem(Color.FromRgb(0x28, 0xC8, 0x40), Color.FromRgb(0x14, 0xA0, 0x2A), WindowButtonsOverlay.Maximize(GemSize), "Fill screen or restore",
            () => WindowActions.ToggleMaximize(_activeWindow));
        WindowGems.Children.Add(_maximizeGem);
        // Hovering shows glyphs only on enabled gems; disabled ones stay blank.
        WindowGems.MouseEnter += (_, _) => _gems.ForEach(g => g.Glyph.Opacity = g.Cell.IsEnabled ? 1 : 0);
        WindowGems.MouseLeave += (_, _) => _gems.ForEach(g => g.Glyph.Opacity = 0);
    }

    private FrameworkElement MakeGem(Color baseColor, Color edgeColor, System.Windows.Media.Geometry glyph, string tip, Action action)
    {
        // The radial gradient runs from a whitened base colour near the lower centre, through the
        // base, to the edge colour at the rim.
        var glossy = new System.Windows.Shapes.Ellipse
        {
            Fill = new RadialGradientBrush()
            {
                GradientOrigin = new Point(0.5, 0.78), Center = new Point(0.5, 0.62), RadiusX = 0.62, RadiusY = 0.62,
                GradientStops = { new GradientStop(WindowButtonsOverlay.Mix(baseColor, Colors.White, 0.45), 0), new GradientStop(baseColor, 0.55), new GradientStop(edgeColor, 1) },
            },
            // A hairline of the rim colour keeps the disc crisp against any bar background.
            Stroke = new System.Windows.Media.SolidColorBrush(WindowButtonsOverlay.Mix(edgeColor, Colors.Black, 0.25)),
            StrokeThickness = 0.7,
        };
        // The glyph starts invisible and ignores hit testing, so clicks fall through to the cell.
        var mark = new System.Windows.Shapes.Path
        {
            Data = glyph,
            Stroke = new System.Windows.Media.SolidColorBrush(WindowButtonsOverlay.Mix(edgeColor, Colors.Black, 0.6)),
            StrokeThickness = 1.3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Opacity = 0, IsHitTestVisible = false,
        };
        var disc = new System.Windows.Controls.Grid { Width = GemSize, Height = GemSize };
        disc.Children.Add(glossy);
        disc.Children.Add(mark);

        // A stable band around the gems makes moving from one to the next seamless.
        var cell = new System.Windows.Controls.Border { Padding = new Thickness(4, 7, 4, 7), Background = System.Windows.Media.Brushes.Transparent, ToolTip = tip };
        cell.Child = disc;
        cell.Cursor = System.Windows.Input.Cursors.Hand;
        // The bar never takes focus, so the window the gem acts on is still the foreground one.
        cell.MouseLeftButtonUp += (_, e) =>
        {
            // Marked handled so the click does not reach parent elements of the bar.
            e.Handled = true;
            // Re-reads focus first, in case the hook has not yet reported a newer foreground
            // window.
            UpdateActiveApp(Win32.GetForegroundWindow());
            // A window that closed in the meantime leaves nothing to act on.
            if (_activeWindow == nint.Zero || !Win32.IsWindow(_activeWindow))
                return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error($"Menu bar gem '{tip}' failed", ex);
            }
        };
        cell.IsEnabledChanged += (_, _) =>
        {
            // The disc fades to 35% when the window's style lacks that button.
            glossy.Opacity = cell.IsEnabled ? 1.0 : 0.35;
            cell.Cursor = cell.IsEnabled ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        };
        // Registered so the panel's hover handlers can show and hide this glyph.
        _gems.Add((cell, mark));
        return cell;
    }

    /// <summary>The gems are a view of the focused window, so their state is refreshed on every
    /// focus change.</summary>
    private void UpdateWindowGems()
    {
        // Hidden when the setting is off or the desktop is active, since there is then no window
        // to act on.
        var visible = App.Settings.MenuBarGems && _activeWindow != nint.Zero;
        WindowGems.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
            return;
        // The minimize and maximize gems mirror the window's own caption buttons via
        // WS_MINIMIZEBOX and WS_MAXIMIZEBOX.
        var style = Win32.GetWindowLongPtr(_activeWindow, Win32.GWL_STYLE).ToInt64();
        if (_minimizeGem != null) _minimizeGem.IsEnabled = (style & Win32.WS_MINIMIZEBOX) != 0;
        if (_maximizeGem != null) _maximizeGem.IsEnabled = (style & Win32.WS_MAXIMIZEBOX) != 0;
    }

    private void Clock_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Win32.SendWinKey(0x4E); // Win+N — notifications and calendar

    private void QuickSettings_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Win32.SendWinKey(0x41); // Win+A — Quick Settings

    private void Tray_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => App.Taskbar.RevealTray();

    private void Search_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Dock?.ToggleSearch();

    private void Keyboard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The layout switch takes no window, so the target window is brought to the foreground
        // first.
        if (_activeWindow != nint.Zero)
            WindowActions.Activate(_activeWindow);
        KeyboardLayouts.Next();
    }

    private void Volume_Wheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel event moves volume by two points regardless of how far the wheel turned.
        SystemStatus.ChangeVolume(e.Delta > 0 ? 0.02f : -0.02f);
        // Redraws at once instead of waiting up to a second for the next tick; if a status read is
        // in flight, only the clock and keyboard parts update.
        Refresh();
    }

    private void Volume_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SystemStatus.ToggleMute();
        Refresh();
        // Handled so the right-click does not reach other handlers.
        e.Handled = true;
    }

    /// <summary>Shows the current track and whether it is playing, when the setting allows it.</summary>
    private void ShowMedia(NowPlaying? media)
    {
        // The setting is checked on every call, so turning it off hides the item at the next media
        // change or Apply.
        if (!App.Settings.MenuBarNowPlaying)
            media = null;
        MediaItem.Visibility = media != null ? Visibility.Visible : Visibility.Collapsed;
        if (media == null)
            return;
        MediaGlyph.Text = media.Playing ? "\uE8D6" : "\uE769"; // playing / paused
        // For example "Song · Artist", or just "Song" when the artist is empty.
        MediaText.Text = string.IsNullOrEmpty(media.Artist) ? media.Title : $"{media.Title} · {media.Artist}";
        MediaTip.Content = $"{(media.Playing ? "Playing" : "Paused")}: {MediaText.Text}\nClick to {(media.Playing ? "pause" : "play")}, right-click for more";
    }

    private void Media_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => MediaService.PlayPause();

    private void Media_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Handled even when there is no media, so no other handler sees the right-click.
        e.Handled = true;
        if (MediaService.Current is not { } media)
            return;
        var menu = Menu(MediaItem);
        menu.Items.Add(Item(media.Playing ? "Pause" : "Play", MediaService.PlayPause));
        // Next and Previous are greyed out when the player reports it cannot do them.
        menu.Items.Add(Item("Next", MediaService.Next, enabled: media.CanNext));
        menu.Items.Add(Item("Previous", MediaService.Previous, enabled: media.CanPrevious));
        if (!string.IsNullOrEmpty(media.SourceApp))
        {
            menu.Items.Add(new System.Windows.Controls.Separator());
            // The source app identifier is opened through the apps folder prefix from AppCatalog.
            menu.Items.Add(Item("Show Player", () => SystemActions.Open(AppCatalog.AppsFolderPrefix + media.SourceApp)));
        }
        Open(menu);
    }
}
