using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Harbor.Models;
using Harbor.Native;
using Harbor.Services;

namespace Harbor.Views;

/// <summary>
/// The dock at the bottom of the screen, and the hub that creates and joins every other view.
/// The window spans the display's width and is tall enough for a fully magnified icon; only the
/// bar and the icons are drawn, and a layered window lets clicks through everywhere else.
/// </summary>
public sealed partial class DockWindow : Window
{
    /// <summary>Distance between the bar and the bottom of the screen.</summary>
    private const double Lift = 6;
    private const double LabelHeight = 16;

    private readonly Canvas _canvas = new();
    private readonly Border _bar = new()
    {
        BorderThickness = new Thickness(1),
        Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Direction = 270, Opacity = 0.25 },
    };
    private readonly TranslateTransform _slide = new();
    private readonly PreviewWindow _preview = new();
    /// <summary>Made when a folder is first opened, and again after Alt+F4 has closed it.</summary>
    private StackWindow? _stack;
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _hover = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private List<Item> _items = [];
    /// <summary>Apps seen running since start, latest first: where the recent apps come from.</summary>
    private readonly List<(AppWindow App, string Name, string Path)> _seen = [];
    private string _signature = "";
    private Item? _hovered;
    private ContextMenu? _menu;
    private SpotlightWindow? _spotlight;
    private LaunchpadWindow? _launchpad;
    private SettingsWindow? _settings;
    private bool _dark;
    private bool _trashFull;
    private int _ticks;
    private double _base = 48;
    private bool _rendering;
    private TimeSpan _last;

    public DockWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Title = "Harbor";
        _canvas.RenderTransform = _slide;
        _canvas.Children.Add(_bar);
        Content = _canvas;

        _canvas.MouseMove += (_, _) => Start();
        _canvas.MouseLeave += (_, _) => Start();
        _canvas.SizeChanged += (_, _) => Relayout();
        _bar.MouseRightButtonUp += (_, _) => ShowMenu(null);
        _refresh.Tick += (_, _) =>
        {
            // The bin is asked every fifth second only: SHQueryRecycleBin walks every drive's bin.
            if (_ticks++ % 5 == 0) _trashFull = RecycleBin.ItemCount() > 0;
            Refresh();
        };
        _hover.Tick += (_, _) =>
        {
            _hover.Stop();
            if (_hovered is { Windows.Count: > 0 } item && item.Image.IsMouseOver) ShowPreviews(item);
        };
        SourceInitialized += (_, _) => OnSourceInitialized();
        ContentRendered += (_, _) => OnShown();
        // Shutdown closes the window before App's cleanup, which then finds no MainWindow.
        Closing += (_, _) => ReleaseShell();
    }

    public void AddPin(PinnedApp pin)
    {
        if (!App.Settings.PinnedApps.Any(p => p.Path.Equals(pin.Path, StringComparison.OrdinalIgnoreCase)))
            App.Settings.PinnedApps.Add(pin);
        PinsChanged();
    }

    public void RemovePin(string path)
    {
        App.Settings.PinnedApps.RemoveAll(p => p.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        PinsChanged();
    }

    private void PinsChanged()
    {
        SettingsService.Save(App.Settings);
        Refresh(rebuild: true);
        _settings?.LoadValues();
    }

    public void OpenSettings()
    {
        if (_settings == null)
        {
            _settings = new SettingsWindow(this);
            _settings.Closed += (_, _) => _settings = null;
            _settings.Show();
        }
        // The dock never activates, so Harbor is seldom the foreground process and a plain Activate
        // would only flash; a second launch asks from outside as well.
        Win32.ForceForeground(new System.Windows.Interop.WindowInteropHelper(_settings).Handle);
    }

    public void ToggleSearch()
    {
        // Alt+F4 closes the panel for good, so a closed one is forgotten as Settings is.
        if (_spotlight == null)
        {
            _spotlight = new SpotlightWindow();
            _spotlight.Closed += (_, _) => _spotlight = null;
        }
        _spotlight.Toggle(_dark);
    }

    // A Launchpad closes itself when dismissed, so a visible one is toggled and otherwise a new one opens.
    private void ToggleLaunchpad() => (_launchpad is { IsVisible: true } ? _launchpad : _launchpad = new LaunchpadWindow(this)).Toggle();

    /// <summary>Lists the dock's items from the settings and the running windows, and rebuilds the
    /// icons only when that list, a running dot or the trash has changed.</summary>
    private void Refresh(bool rebuild = false)
    {
        var settings = App.Settings;
        var groups = new List<List<AppWindow>>();
        foreach (var window in WindowTracker.Enumerate())
        {
            var group = groups.Find(g => WindowActions.SameApp(g[0], window));
            if (group == null) groups.Add(group = []);
            group.Add(window);
        }
        var running = groups.Select(g => (Windows: g, Info: Describe(g[0]))).ToList();
        foreach (var (windows, (name, path)) in running)
        {
            if (path == null) continue;   // nothing to start it again with
            _seen.RemoveAll(s => WindowActions.SameApp(s.App, windows[0]));
            _seen.Insert(0, (windows[0], name, path));
        }

        var items = new List<Item>
        {
            Control("start", "Start", () => Win32.SendChord(Win32.VK_LWIN)),
            Control("desktop", "Desktop", () => Win32.SendWinKey(0x44)),   // Win+D
            Control("applications", "Applications", ToggleLaunchpad),
            Control("search", "Search", ToggleSearch),
        };
        foreach (var pin in settings.PinnedApps)
        {
            // Each running app joins the first pin that names its exe or its AppsFolder entry.
            var match = running.FindIndex(r => Names(pin.Path, r.Windows[0], r.Info.Path));
            items.Add(new Item { Name = pin.Name, Path = pin.Path, Pinned = true, Windows = match < 0 ? [] : running[match].Windows });
            if (match >= 0) running.RemoveAt(match);
        }
        foreach (var (windows, (name, path)) in running)
            items.Add(new Item { Name = name, Path = path, App = windows[0], Windows = windows });
        if (settings.ShowRecentApps)
            foreach (var (app, name, path) in _seen
                         .Where(s => !groups.Any(g => WindowActions.SameApp(g[0], s.App))
                                     && !settings.PinnedApps.Any(p => Names(p.Path, s.App, s.Path)))
                         .Take(3))
                items.Add(new Item { Name = name, Path = path, App = app });
        items.Add(Control("settings", "Dock Settings", OpenSettings));
        items.Add(Control(_trashFull ? "trash-full" : "trash-empty", "Trash", () => ShellActions.Open("shell:RecycleBinFolder")));

        var signature = string.Join("|", items.Select(i => (i.Icon ?? i.Path ?? i.Name) + (i.Windows.Count > 0 ? "*" : "")));
        if (!rebuild && signature == _signature)
        {
            // Same items in the same order: only the window lists behind them are new.
            for (var i = 0; i < items.Count; i++) _items[i].Windows = items[i].Windows;
            return;
        }
        _signature = signature;
        _items = items;
        Build();
    }

    private static Item Control(string icon, string name, Action action) => new() { Name = name, Icon = icon, Action = action };

    /// <summary>What the dock calls an app and what starts it again: its AppsFolder entry when it has
    /// one, else its exe.</summary>
    private static (string Name, string? Path) Describe(AppWindow window)
    {
        var entry = AppCatalog.Find(window.Aumid, window.ExeName);
        return (entry?.Name ?? Path.GetFileNameWithoutExtension(window.ExePath) ?? window.Title, entry?.PinPath ?? window.ExePath);
    }

    /// <summary>A pin names an app by its exe path, or by an AppsFolder item: its AUMID's, or the
    /// catalog entry that path came from.</summary>
    private static bool Names(string pin, AppWindow window, string? path)
        => pin.Equals(window.ExePath, StringComparison.OrdinalIgnoreCase) || pin.Equals(path, StringComparison.OrdinalIgnoreCase)
           || window.Aumid != null && pin.Equals(AppCatalog.AppsFolderPrefix + window.Aumid, StringComparison.OrdinalIgnoreCase);

    private void Build()
    {
        _canvas.Children.Clear();
        _canvas.Children.Add(_bar);
        var labels = App.Settings.ShowLabels;
        Brush text = new SolidColorBrush(_dark ? Colors.White : Color.FromRgb(28, 28, 30));
        foreach (var item in _items)
        {
            item.Image = new Image { Source = IconOf(item), ToolTip = labels ? null : item.Name };
            RenderOptions.SetBitmapScalingMode(item.Image, BitmapScalingMode.HighQuality);
            item.Dot = new System.Windows.Shapes.Ellipse
            {
                Width = 4, Height = 4, Fill = text, IsHitTestVisible = false,
                Visibility = item.Windows.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
            };
            item.Label = new TextBlock
            {
                Text = item.Name, Foreground = text, FontSize = 11, TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false,
                Visibility = labels ? Visibility.Visible : Visibility.Collapsed,
            };
            item.Image.MouseLeftButtonUp += (_, _) => Click(item);
            item.Image.MouseRightButtonUp += (_, e) => { e.Handled = true; ShowMenu(item); };
            item.Image.MouseEnter += (_, _) => { _hovered = item; _hover.Stop(); _hover.Start(); };
            if (item.IsTrash)
            {
                item.Image.AllowDrop = true;
                item.Image.DragOver += (_, e) =>
                {
                    e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Move : DragDropEffects.None;
                    e.Handled = true;
                };
                item.Image.Drop += (_, e) =>
                {
                    if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
                    RecycleBin.Recycle(paths, _hwnd);
                    _trashFull = RecycleBin.ItemCount() > 0;
                    Refresh();
                };
            }
            _canvas.Children.Add(item.Image);
            _canvas.Children.Add(item.Dot);
            _canvas.Children.Add(item.Label);
        }
        Relayout();
    }

    private static ImageSource? IconOf(Item item)
    {
        if (item.Icon != null) return IconOverrides.Named(item.Icon) ?? WindowsIcon(item.Icon);
        if (item.Path != null && Directory.Exists(item.Path))
            return IconOverrides.For(item.Path) ?? IconService.Get(item.Path);
        return IconOverrides.ForApp(item.Path, item.App?.ExeName, item.App?.Aumid);
    }

    /// <summary>Windows' own icon for a control the set has no art for, as the Windows set's card shows.</summary>
    private static ImageSource? WindowsIcon(string icon)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return icon switch
        {
            "start" => IconService.Get(Path.Combine(windows, "explorer.exe")),
            "desktop" => IconService.Get(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
            "applications" => IconService.Get("shell:AppsFolder"),
            "search" => IconService.Get("shell:SearchHomeFolder"),
            "settings" => IconService.Get(Path.Combine(windows, "System32", "control.exe")),
            // Not kept: the bin's own icon shows whether it is full.
            _ => IconService.Get("shell:RecycleBinFolder", cache: false),
        };
    }

    private void Relayout()
    {
        if (_canvas.ActualWidth <= 0 || _items.Count == 0) return;
        var settings = App.Settings;
        // Icons shrink when the row, with DockPreview's room for magnification, would not fit: 30
        // items at magnification 1.8 on a 1280-wide screen get (1280 - 48) / (33.6 + 2.08) ≈ 34.5.
        _base = Math.Min(settings.IconSize,
            (_canvas.ActualWidth - 48) / (_items.Count * 1.12 + (settings.Magnification - 1) * 2.6));
        foreach (var item in _items)
        {
            item.Size = _base;
            item.Velocity = 0;
        }
        Position();
    }

    /// <summary>Starts the spring loop unless it is already running; sizes and velocities carry over.</summary>
    private void Start()
    {
        if (_rendering) return;
        _rendering = true;
        _last = _clock.Elapsed;
        CompositionTarget.Rendering += OnFrame;
    }

    private void Stop()
    {
        _rendering = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = _clock.Elapsed;
        // A stalled frame advances the springs by at most 50 ms.
        var dt = Math.Clamp((now - _last).TotalSeconds, 0, 0.05);
        _last = now;

        var hovering = _canvas.IsMouseOver;
        var pointer = Mouse.GetPosition(_canvas).X;
        var gap = _base * 0.12;
        var left = (_canvas.ActualWidth - (_items.Count * _base + (_items.Count - 1) * gap)) / 2;
        var moving = false;
        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            // As in DockPreview, centres come from the resting layout so targets hold still while
            // neighbours grow.
            var target = hovering
                ? DockPreview.Magnified(_base, App.Settings.Magnification, Math.Abs(pointer - (left + i * (_base + gap) + _base / 2)))
                : _base;
            if (!DockPreview.Settle(ref item.Size, ref item.Velocity, target, dt)) moving = true;
        }
        Position();
        if (!moving && !hovering) Stop();
    }

    private void Position()
    {
        var labels = App.Settings.ShowLabels ? LabelHeight : 0;
        var pad = _base * 0.2;
        var gap = _base * 0.12;
        // The row follows the animated sizes, so the bar widens as icons grow.
        var span = _items.Sum(i => i.Size) + Math.Max(0, _items.Count - 1) * gap;
        var left = (_canvas.ActualWidth - span) / 2;
        var baseline = _canvas.ActualHeight - Lift;

        _bar.Width = Math.Max(0, span + 2 * pad);
        _bar.Height = _base + pad * 1.2 + labels;
        _bar.CornerRadius = new CornerRadius((_base + pad * 1.2) * 0.36);
        Canvas.SetLeft(_bar, left - pad);
        Canvas.SetTop(_bar, baseline - _bar.Height);

        // Icons stand pad·0.6 above the bar's bottom (and the labels), so magnified ones rise past
        // its top; the running dot sits in that margin.
        var bottom = baseline - pad * 0.6 - labels;
        foreach (var item in _items)
        {
            item.Image.Width = item.Image.Height = item.Size;
            Canvas.SetLeft(item.Image, left);
            Canvas.SetTop(item.Image, bottom - item.Size);
            Canvas.SetLeft(item.Dot, left + item.Size / 2 - 2);
            Canvas.SetTop(item.Dot, bottom + pad * 0.15);
            item.Label.Width = item.Size + gap;
            Canvas.SetLeft(item.Label, left - gap / 2);
            Canvas.SetTop(item.Label, baseline - labels - 1);
            left += item.Size + gap;
        }
    }

    private void Click(Item item)
    {
        if (item.Action != null)
        {
            item.Action();
            return;
        }
        if (Directory.Exists(item.Path))
        {
            // A second click on the open folder closes its stack.
            if (_stack is { IsVisible: true } && string.Equals(_stack.RootFolder, item.Path, StringComparison.OrdinalIgnoreCase))
                _stack.Dismiss();
            else
            {
                if (_stack == null)
                {
                    _stack = new StackWindow();
                    _stack.Closed += (_, _) => _stack = null;
                }
                var (x, bottom) = Anchor(item);
                _stack.ShowFolder(item.Path, x, bottom, _dark);
            }
            return;
        }
        if (item.Windows.Count == 0)
        {
            if (item.Path != null) ShellActions.Launch(new PinnedApp { Name = item.Name, Path = item.Path });
            return;
        }
        if (item.Windows.Count > 1)
        {
            ShowPreviews(item);
            return;
        }
        // The dock never takes the foreground, so the app in front is still the one the user sees.
        var hwnd = item.Windows[0].Handle;
        if (Win32.GetForegroundWindow() == hwnd && !Win32.IsIconic(hwnd)) WindowActions.Minimize(hwnd);
        else WindowActions.Activate(hwnd);
    }

    private void ShowPreviews(Item item)
    {
        var (x, bottom) = Anchor(item);
        _preview.ShowFor(item.Windows.Select(w => w.Handle).ToList(), item.Image.Source, x, bottom, _dark,
            () => item.Image.IsMouseOver);
    }

    /// <summary>The icon's centre and the top of the window, in DIPs, where flyouts stand: above a
    /// fully magnified icon. On a 1.5 display, pixel 1440 is 960.</summary>
    private (double X, double Bottom) Anchor(Item item)
    {
        var centre = item.Image.PointToScreen(new Point(item.Image.ActualWidth / 2, 0));
        var top = _canvas.PointToScreen(new Point(0, 0));
        return (centre.X / _display.Scale, top.Y / _display.Scale);
    }

    private void ShowMenu(Item? item)
    {
        var menu = new ContextMenu { PlacementTarget = item?.Image ?? (UIElement)_bar, Placement = PlacementMode.Top };
        void Add(string header, Action action, bool enabled = true, bool check = false)
        {
            var entry = new MenuItem { Header = header, IsEnabled = enabled, IsChecked = check };
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
        }

        if (item is { IsTrash: true })
        {
            Add("Open", item.Action!);
            Add("Empty Trash", () =>
            {
                RecycleBin.Empty(_hwnd);
                _trashFull = RecycleBin.ItemCount() > 0;
                Refresh();
            }, _trashFull);
        }
        else if (item == null || item.Action != null)
        {
            Add("Dock Settings…", OpenSettings);
            Add("Quit Harbor", App.Quit);
        }
        else
        {
            foreach (var window in item.Windows)
                Add(string.IsNullOrWhiteSpace(window.Title) ? item.Name : window.Title, () => WindowActions.Activate(window.Handle));
            if (item.Windows.Count > 0) menu.Items.Add(new Separator());
            if (item.Path is { } path)
                Add("Keep in Dock", () =>
                {
                    if (item.Pinned) RemovePin(path);
                    else AddPin(new PinnedApp { Name = item.Name, Path = path });
                }, check: item.Pinned);
            var exe = (item.Windows.Count > 0 ? item.Windows[0] : item.App)?.ExePath ?? item.Path;
            if (File.Exists(exe)) Add("Show in File Explorer", () => WindowActions.ShowInExplorer(exe));
            if (item.Windows.Count > 0)
            {
                var app = item.Windows[0];
                menu.Items.Add(new Separator());
                Add("Hide", () => WindowActions.HideApp(app));
                Add("Quit", () => WindowActions.QuitApp(app));
            }
        }
        _menu = menu;
        menu.IsOpen = true;
    }

    /// <summary>One icon in the dock: a control (Icon and Action), a pin, a running app or a recent one.</summary>
    private sealed class Item
    {
        public required string Name;
        public string? Icon;
        public Action? Action;
        /// <summary>What a click starts while nothing runs: the pin, or the app's entry or exe.</summary>
        public string? Path;
        public bool Pinned;
        /// <summary>A window of an app that is not pinned, for its icon and its exe.</summary>
        public AppWindow? App;
        public List<AppWindow> Windows = [];
        public bool IsTrash => Icon is "trash-full" or "trash-empty";

        public Image Image = null!;
        public System.Windows.Shapes.Ellipse Dot = null!;
        public TextBlock Label = null!;
        public double Size;
        public double Velocity;
    }
}
