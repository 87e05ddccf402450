/*
 * Runs the dock's settings window, which copies the shared settings into its controls, writes them
 * back when the user changes something and then asks the dock to reload. The `_loading` flag is
 * raised while code sets control values, and every change handler checks it, either directly or
 * through `Commit`, so those programmatic updates don't write back. Pages are shown through a
 * sidebar whose items are projected in order from `_pages`, so a selected index maps straight to a
 * page. Icon-set cards, the pinned list and the preview are rebuilt from scratch whenever the
 * theme, license or pins change. License and update status come from static service events that
 * are unsubscribed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Harbor.Models;
using Harbor.Native;
using Harbor.Services;
using Microsoft.Win32;


namespace Harbor.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Every read and write goes to the one shared `App.Settings` object. The dock sees a change
    /// made here once `ApplySettings` runs.
    /// </summary>
    private static DockSettings Settings => App.Settings;
    /// <summary>
    /// This dock is told to reload after each committed change.
    /// </summary>
    private readonly DockWindow _dock;
    /// <summary>
    /// While true, `Commit` and the change handlers return early. This lets the constructor and
    /// `LoadValues` set many controls without writing half-updated values back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Kept in the same order as the `DisplayCombo` items, so a combo index is also an index into
    /// this list. It starts empty, so a `LoadValues` call before it is filled skips the display
    /// selection.
    /// </summary>
    private List<DisplayInfo> _displays = new List<DisplayInfo>();
    /// <summary>
    /// Page i belongs to sidebar item i, because `Nav.ItemsSource` is projected from this list in
    /// the same order.
    /// </summary>
    private readonly List<NavEntry> _pages;
    /// <summary>
    /// DWM attribute ids and the backdrop value are passed to `DwmSetWindowAttribute` in
    /// `ApplyBackdrop`.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMSBT_MAINWINDOW = 2;

    /// <summary>
    /// Used by `ApplyBackdrop` to spread the window frame, and with it the system backdrop, under
    /// the client area.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

    /// <summary>
    /// Sequential layout keeps the four ints in the native order: left, right, top, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MARGINS { public int Left, Right, Top, Bottom; }

    /// <summary>
    /// `InitializeComponent` must run first so the named controls exist. `_loading` stays true
    /// until the last line, so none of the values assigned here reach `Commit`.
    /// </summary>
    public SettingsWindow(DockWindow dock)
    {
        _dock = dock;
        _loading = true;
        InitializeComponent();

        // The order here is the sidebar order, so `ShowPage(0)` opens Appearance and `ShowPage(4)`
        // opens About.
        _pages = new List<NavEntry>
        {
            new NavEntry("Appearance", "Size, magnification and look of your dock.", "\uE790", Tint("#5E5CE6", "#0A84FF"), AppearancePage),
            new NavEntry("Behavior", "How the dock behaves and how it replaces the Windows taskbar.", "\uE9F5", Tint("#30D158", "#248A3D"), BehaviorPage),
            new NavEntry("Menu Bar & Search", "The status bar at the top of the screen and the Search shortcut.", "\uE7C4", Tint("#FF9F0A", "#FF6B00"), MenuBarPage),
            new NavEntry("Apps in Dock", "Choose and arrange the apps pinned to your dock.", "\uE71D", Tint("#FF375F", "#D70015"), AppsPage),
            new NavEntry("About", "License, support, privacy and credits.", "\uE946", Tint("#8E8E93", "#48484A"), AboutPage),
        };
        // The sidebar gets only the title, glyph and tint. The page element stays in `NavEntry`.
        Nav.ItemsSource = _pages.Select(p => new NavItem(p.Title, p.Glyph, p.Tint)).ToList();
        // Only the first true flag adds a suffix: SafeMode beats SoftwareRendering, which beats
        // NoShell. With none set, only the version is shown.
        SidebarVersion.Text = AboutVersion.Text = "Version " + Product.Version + (Program.SafeMode ? " · SAFE MODE" : Program.SoftwareRendering ? " · SOFTWARE RENDERING" : Program.NoShell ? " · NO SHELL" : "");
        SidebarLogo.Source = IconOverrides.AppIcon();
        AboutLogo.Source = IconOverrides.Logo();
        AboutTagline.Text = Product.Tagline;
        AboutPublisher.Text = "by " + Product.Publisher;
        AboutCopyright.Text = Product.Copyright;
        SupportSubtitle.Text = "Write to " + Product.SupportEmail + ". We read every message.";
        WebsiteSubtitle.Text = Product.Website.Replace("https://", "");
        // The rating row appears only for packaged installs. `OnRate` also needs a non-null
        // `ReviewUri`.
        RateRow.Visibility = RateDivider.Visibility = LicenseService.IsPackaged ? Visibility.Visible : Visibility.Collapsed;
        // This is not awaited. The About headline fills in whenever the license refresh completes.
        _ = ShowLicenseAsync();
        // Both service events are static, so each handler is removed again on `Closed`. Without
        // that, a closed window would keep being referenced and updated.
        LicenseService.Changed += OnLicenseChanged;
        Closed += (_, _) => LicenseService.Changed -= OnLicenseChanged;
        AutomaticUpdatesCheck.IsChecked = Settings.AutomaticUpdates;
        // Any stored channel other than "beta" shows as the first entry.
        UpdateChannelCombo.SelectedIndex = Settings.UpdateChannel == "beta" ? 1 : 0;
        // Store installs hide the direct-update options, and the button opens the Store instead.
        DirectUpdateOptions.Visibility = UpdateService.IsStore ? Visibility.Collapsed : Visibility.Visible;
        UpdateButton.Content = UpdateService.IsStore ? "Open Microsoft Store" : "Check for updates";
        ShowUpdateStatus();
        UpdateService.Changed += ShowUpdateStatus;
        Closed += (_, _) => UpdateService.Changed -= ShowUpdateStatus;

        // `_displays` is still empty at this point, so `LoadValues` skips the display block, and
        // the display selection is set just below.
        LoadValues();
        _displays = Displays.All();
        DisplayCombo.ItemsSource = _displays.Select(d => d.Label).ToList();
        // `FindIndex` returns -1 when the resolved device isn't in the list, and `Math.Max` then
        // falls back to the first display.
        DisplayCombo.SelectedIndex = Math.Max(0, _displays.FindIndex(d => d.DeviceName == Displays.Resolve(Settings.Display).DeviceName));

        // `ApplyPalette` also builds the icon-set cards. Its `ApplyBackdrop` call returns early
        // here because the window has no handle yet.
        ApplyPalette();
        UpdateValueLabels();
        RefreshPinned();
        // Selecting index 0 raises `Nav_SelectionChanged`, which shows the Appearance page and
        // fills the preview.
        Nav.SelectedIndex = 0;
        // The handle exists from `SourceInitialized` on, so the backdrop is applied there for the
        // first time.
        SourceInitialized += (_, _) => ApplyBackdrop();
        _loading = false;
    }

    /// <summary>Sync every control with the stored settings (used when they change from outside).</summary>
    public void LoadValues()
    {
        // The caller's flag is saved and restored, so a call made while already loading, as from
        // the constructor, doesn't clear it early.
        bool was = _loading;
        _loading = true;
        IconSizeSlider.Value = Settings.IconSize;
        MagnificationSlider.Value = Settings.Magnification;
        (Settings.Theme == DockTheme.Light ? ThemeLight : Settings.Theme == DockTheme.Dark ? ThemeDark : ThemeAuto).IsChecked = true;
        ShowLabelsCheck.IsChecked = Settings.ShowLabels;
        RecentAppsCheck.IsChecked = Settings.ShowRecentApps;
        BlendIconsCheck.IsChecked = Settings.BlendAppIcons;
        SceneCheck.IsChecked = Settings.SceneWallpaper;
        UpdateSceneRow();
        GemButtonsCheck.IsChecked = Settings.GemWindowButtons;
        StartWithWindowsCheck.IsChecked = Settings.StartWithWindows;
        HideTaskbarCheck.IsChecked = Settings.HideWindowsTaskbar;
        SearchHotkeyCheck.IsChecked = Settings.SearchHotkey;
        // `AutoHideDock` wins and gives index 2. Otherwise `HideWhenCovered` gives 0, and neither
        // gives 1. `Commit` maps the index back to the three flags.
        DockModeCombo.SelectedIndex = Settings.AutoHideDock ? 2 : (Settings.HideWhenCovered ? 0 : 1);
        UpdateDockModeHint();
        MenuBarCheck.IsChecked = Settings.ShowMenuBar;
        NowPlayingCheck.IsChecked = Settings.MenuBarNowPlaying;
        KeyboardCheck.IsChecked = Settings.MenuBarKeyboard;
        // The two menu-bar sub-options are greyed out while the menu bar itself is off.
        NowPlayingCheck.IsEnabled = KeyboardCheck.IsEnabled = Settings.ShowMenuBar;
        // When `ActiveSearchHotkey` is null, the title shows the default "Alt+Space".
        SearchHotkeyTitle.Text = $"Search shortcut ({DockWindow.ActiveSearchHotkey ?? "Alt+Space"})";
        if (_displays.Count > 0)
            DisplayCombo.SelectedIndex = Math.Max(0, _displays.FindIndex(d => d.DeviceName == Displays.Resolve(Settings.Display).DeviceName));
        // Before the window is loaded these are skipped, because the constructor calls both
        // itself.
        if (IsLoaded) { UpdateValueLabels(); RefreshPinned(); }
        _loading = was;
    }

    // --- Appearance -------------------------------------------------------

    internal static bool IsDark => Settings.Theme switch
    {
        DockTheme.Light => false,
        DockTheme.Dark => true,
        _ => Microsoft.Win32.Registry.GetValue(
                 @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                 "AppsUseLightTheme", null) is int light && light == 0,
    };

    /// <summary>Fluent palette so the custom-drawn controls match the window backdrop.</summary>
    private void ApplyPalette()
    {
        // The choice is read once, so every resource and the backdrop agree on light or dark.
        bool dark = IsDark;
        ThemeMode = dark ? ThemeMode.Dark : ThemeMode.Light;

        // This local helper stores a frozen brush under `key`, using the light or dark value.
        void Set(string key, string light, string darkValue) => Resources[key] = Brush(dark ? darkValue : light);
        Set("Text", "#FF1C1C1E", "#FFF5F5F7");
        Set("Subtle", "#FF6E6E73", "#FFA1A1A6");
        Set("Accent", "#FF2F6FED", "#FF3D84F7");
        Set("Card", "#C8FFFFFF", "#B8262629");
        Set("CardBorder", "#14000000", "#1CFFFFFF");
        Set("Sidebar", "#40F2F2F7", "#33000000");
        Set("Hover", "#0F000000", "#14FFFFFF");
        Set("Selected", "#1F2F6FED", "#333D84F7");
        Set("Divider", "#12000000", "#1AFFFFFF");
        Set("SwitchOff", "#29000000", "#40FFFFFF");
        Set("SegmentBg", "#12000000", "#1FFFFFFF");
        Set("SegmentOn", "#FFFFFFFF", "#FF4A4A4F");
        Set("PickerBackground", "#FFF7F7F9", "#FF232326");

        // A diagonal gradient from top-left to bottom-right stands in for a wallpaper behind each
        // icon-set preview.
        var wallpaper = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        wallpaper.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(dark ? "#FF1B2A4E" : "#FF7FB2FF"), 0));
        wallpaper.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(dark ? "#FF3B1F5E" : "#FFB58CFF"), 0.55));
        wallpaper.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(dark ? "#FF0F3B44" : "#FF6FE3D2"), 1));
        // The frozen brush can't change, so one instance is shared by every card.
        wallpaper.Freeze();
        Resources["PreviewWallpaper"] = wallpaper;

        // Cards copy brushes out of `Resources` when they are built, so they are rebuilt here.
        // Otherwise they would keep the old theme's colors.
        Preview.SetMetrics(IconSizeSlider.Value, MagnificationSlider.Value, dark);
        ApplyBackdrop();
        BuildIconSetCards();
    }

    /// <summary>Mica on Windows 11, a solid Fluent surface on Windows 10.</summary>
    private void ApplyBackdrop()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before `SourceInitialized` the handle is zero. The call returns here and runs again from
        // that event.
        if (hwnd == IntPtr.Zero) return;

        int dark = IsDark ? 1 : 0;
        // The result is ignored. On a system without this attribute, only the title bar stays
        // light.
        Win32.DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));

        int backdrop = DWMSBT_MAINWINDOW;
        // A return of 0 (`S_OK`) means the system backdrop is supported. Any other result falls
        // through to the solid background at the end.
        if (Win32.DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int)) == 0)
        {
            // Let the material show through; the content itself sits on transparent panels.
            var src = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
            // A transparent composition background, together with margins of -1 that extend the
            // frame over the whole client area, lets the backdrop show behind the WPF content.
            src!.CompositionTarget.BackgroundColor = Colors.Transparent;
            var margins = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
            Background = Brushes.Transparent;
            return;
        }
        // Fallback: an opaque surface in the current light or dark tone.
        Background = Brush(IsDark ? "#FF1E1E20" : "#FFF3F3F5");
    }

    /// <summary>
    /// `ColorConverter` throws on a string it can't parse. Freezing lets the brush be shared freely
    /// across the palette.
    /// </summary>
    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// With an angle of 90 the gradient runs from `top` at the top edge to `bottom` at the bottom
    /// edge.
    /// </summary>
    private static Brush Tint(string top, string bottom)
    {
        var brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top), (Color)ColorConverter.ConvertFromString(bottom), 90);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The index is clamped to the page range. With five pages, `ShowPage(9)` opens page 4 and
    /// `ShowPage(-2)` opens page 0.
    /// </summary>
    public void ShowPage(int index)
    {
        Nav.SelectedIndex = Math.Clamp(index, 0, _pages.Count - 1);
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The index is -1 when the selection is cleared, and then nothing changes.
        if (Nav.SelectedIndex < 0) return;
        var page = _pages[Nav.SelectedIndex];
        // Exactly the chosen page is made visible, and all others are collapsed.
        foreach (var p in _pages) p.Page.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
        PageTitle.Text = page.Title;
        PageSubtitle.Text = page.Subtitle;
        PageScroller.ScrollToTop();

        // The page fades in from 0 to 1 and slides up 14 px over 260 ms. `BeginAnimation` replaces
        // any transition still running.
        var duration = TimeSpan.FromMilliseconds(260);
        var ease = new QuarticEase { EasingMode = EasingMode.EaseOut };
        PageHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        PageShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(14, 0, duration) { EasingFunction = ease });
        // The preview is refreshed when Appearance opens, so pins changed on another page show up.
        if (page.Page == AppearancePage) UpdatePreview();
    }

    private void UpdateValueLabels()
    {
        // The "0" format rounds, so 47.6 shows as "48 px".
        IconSizeValue.Text = $"{IconSizeSlider.Value:0} px";
        // Values up to 1.001 count as no magnification. For example, 1.5 shows as "1.5×", with the
        // current culture's decimal separator.
        MagnificationValue.Text = MagnificationSlider.Value <= 1.001
            ? "Off"
            : MagnificationSlider.Value.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "×";
    }

    private void UpdatePreview()
    {
        // The order is fixed: four named icons, then up to eight pins, then settings and trash,
        // for at most 14 icons. An entry may be null.
        var sample = new System.Collections.Generic.List<ImageSource?>
        {
            Harbor.Services.IconOverrides.Named("start"),
            Harbor.Services.IconOverrides.Named("desktop"),
            Harbor.Services.IconOverrides.Named("applications"),
            Harbor.Services.IconOverrides.Named("search"),
        };
        sample.AddRange(Settings.PinnedApps.Take(8).Select(p => PinIcon(p)));
        sample.Add(Harbor.Services.IconOverrides.Named("settings"));
        sample.Add(Harbor.Services.IconOverrides.Named("trash-empty"));
        Preview.SetIcons(sample);
        Preview.SetMetrics(IconSizeSlider.Value, MagnificationSlider.Value, IsDark);
    }

    // --- Icon sets --------------------------------------------------------

    private void BuildIconSetCards()
    {
        // The panel is emptied so each call rebuilds all cards, including the selection mark and
        // Pro locks.
        IconSetsPanel.Children.Clear();
        var sets = IconThemes.All().Select(t => new
        {
            t.Name,
            Icons = SetPreview(IconThemes.Chain(t.Name)),
            Tag = t.BuiltIn ? (string?)null : "Your set",
        }).ToList();
        // A pseudo-set built from Windows' own program icons is always appended last.
        sets.Add(new { Name = IconThemes.WindowsIcons, Icons = WindowsPreview(), Tag = (string?)"Icons from Windows" });

        // The active set is matched case-insensitively against `ActiveIconTheme`.
        foreach (var set in sets)
            IconSetsPanel.Children.Add(IconSetCard(set.Name, set.Icons, set.Tag, string.Equals(set.Name, Settings.ActiveIconTheme, StringComparison.OrdinalIgnoreCase)));
    }

    private FrameworkElement IconSetCard(string name, List<ImageSource?> icons, string? tag, bool selected)
    {
        var strip = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        foreach (var icon in icons)
        {
            var image = new System.Windows.Controls.Image
            {
                Source = icon,
                Width = 30,
                Height = 30,
                Margin = new Thickness(2, 0, 2, 0),
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            strip.Children.Add(image);
        }
        // A translucent white pill that holds the icon strip, drawn like a small dock.
        var dock = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Child = strip,
        };
        // The 70 px wallpaper strip uses the gradient stored by `ApplyPalette`, so `ApplyPalette`
        // must have run first.
        var wallpaper = new Border
        {
            Height = 70,
            CornerRadius = new CornerRadius(9),
            Background = (Brush)Resources["PreviewWallpaper"],
            Child = dock,
        };
        dock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var label = new TextBlock
        {
            Text = name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Resources["Text"],
        };
        var caption = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(2, 8, 2, 0) };
        if (selected)
        {
            caption.Children.Add(new TextBlock
            {
                Text = "\uE73E",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                Foreground = (Brush)Resources["Accent"],
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
        }
        caption.Children.Add(label);
        if (tag != null)
        {
            caption.Children.Add(new TextBlock
            {
                Text = "  ·  " + tag,
                FontSize = 12,
                Foreground = (Brush)Resources["Subtle"],
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
        }
        // A set is locked for non-Pro users unless its name is in `FreeIconThemes`, compared
        // case-insensitively. `selected` and `locked` are fixed when the card is built, so the
        // handlers below use those values until the cards are rebuilt.
        bool locked = !LicenseService.Current.IsPro
            && !DockSettings.FreeIconThemes.Contains(name, StringComparer.OrdinalIgnoreCase);
        if (locked)
        {
            caption.Children.Add(new TextBlock
            {
                Text = "  \uE72E Pro",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe UI Variable Text, Segoe UI"),
                FontSize = 11,
                Foreground = (Brush)Resources["Accent"],
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
        }
        var content = new StackPanel();
        content.Children.Add(wallpaper);
        content.Children.Add(caption);

        var card = new Border
        {
            Margin = new Thickness(5),
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(2),
            BorderBrush = selected ? (Brush)Resources["Accent"] : Brushes.Transparent,
            Background = (Brush)Resources["SegmentBg"],
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = content,
        };
        // Only unselected cards show a hover border. The selected card keeps its accent border.
        card.MouseEnter += (_, _) => { if (!selected) card.BorderBrush = (Brush)Resources["CardBorder"]; };
        card.MouseLeave += (_, _) => { if (!selected) card.BorderBrush = Brushes.Transparent; };
        // A click on the current set does nothing. A locked set opens the upsell with its preview
        // icons and changes no setting.
        card.MouseLeftButtonUp += (_, _) =>
        {
            if (selected) return;
            if (locked)
            {
                UpsellWindow.Show(
                    name + " is part of Harbor Pro",
                    "Unlock Pro to use this set, with its matching wallpaper and lock screen, and every set to come.",
                    icons);
                return;
            }
            // The new set is stored, the dock reloads, and the scene is ticked with `true`. The
            // cards, pins and scene row are then rebuilt, because each depends on the active set.
            Settings.IconTheme = name;
            _dock.ApplySettings(reload: true);
            SceneService.Tick(Settings, true);
            BuildIconSetCards();
            RefreshPinned();
            UpdateSceneRow();
        };
        return card;
    }

    /// <summary>
    /// For each of the five names, the chain directories are searched in order and the first
    /// existing "&lt;name&gt;.png" is used. If a chain has "folder.png" only in its second
    /// directory, that file is used. With no file at all the entry is null, so the list always has
    /// five items.
    /// </summary>
    private static List<ImageSource?> SetPreview(List<string> chain)
    {
        string[] names = ["start", "desktop", "applications", "folder", "trash-empty"];
        return names.Select(name => chain
            .Select(dir => Path.Combine(dir, name + ".png"))
            .FirstOrDefault(File.Exists) is { } file ? LoadPreview(file) : null).ToList();
    }

    /// <summary>
    /// Decoding at 64 px width keeps the small previews light. The `OnLoad` cache reads the pixels
    /// during `EndInit` instead of keeping the file open.
    /// </summary>
    private static ImageSource LoadPreview(string file)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(file);
        image.DecodePixelWidth = 64;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Five Windows system programs supply the icons for the Windows pseudo-set.
    /// </summary>
    private static List<ImageSource?> WindowsPreview()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return new[]
        {
            Path.Combine(windows, "explorer.exe"),
            Path.Combine(windows, "System32", "notepad.exe"),
            Path.Combine(windows, "regedit.exe"),
            Path.Combine(windows, "System32", "control.exe"),
            Path.Combine(windows, "System32", "taskmgr.exe"),
        }.Select(path => IconService.Get(path, 192, true)).ToList();
    }

    /// <summary>
    /// `CreateDirectory` does nothing if the folder exists. It ensures Explorer has a folder to
    /// open, and the path is quoted in case it contains spaces.
    /// </summary>
    private void OnOpenThemesFolder(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(IconThemes.UserRoot);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{IconThemes.UserRoot}\"") { UseShellExecute = true });
    }

    private static ImageSource? PinIcon(PinnedApp pin) => IconOverrides.ForApp(pin.Path, null, null, null);

    // --- Settings changed -------------------------------------------------

    private void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Labels and preview follow the slider at once, while saving to the dock is delayed.
        if (_loading) return;
        UpdateValueLabels();
        Preview.SetMetrics(IconSizeSlider.Value, MagnificationSlider.Value, IsDark);
        // Slider updates can flood; persist and apply once things settle.
        if (_sliderCommit == null)
        {
            // The timer is created on the first change. Its tick stops it, so `Commit` runs once
            // per pause.
            _sliderCommit = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _sliderCommit.Tick += (_, _) => { _sliderCommit.Stop(); Commit(); };
        }
        // Restarting on each change means `Commit` runs 150 ms after the last movement. A drag
        // with many steps produces one commit.
        _sliderCommit.Stop();
        _sliderCommit.Start();
    }

    private DispatcherTimer? _sliderCommit;

    /// <summary>
    /// `Commit` runs first so `Settings.Theme` is updated before `ApplyPalette` reads `IsDark`.
    /// </summary>
    private void OnThemeChecked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Commit();
        ApplyPalette();
    }

    /// <summary>
    /// These handlers don't check `_loading` themselves, because `Commit` returns on its own while
    /// loading.
    /// </summary>
    private void OnToggle(object sender, RoutedEventArgs e) => Commit();

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => Commit();

    /// <summary>
    /// The hint updates even while loading, so `LoadValues` also refreshes it.
    /// </summary>
    private void OnDockModeChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDockModeHint();
        Commit();
    }

    private void UpdateDockModeHint()
    {
        // Returns while the hint element isn't assigned yet.
        if (DockModeHint is null) return;
        // Indexes match `Commit`'s mapping: 0 hides when covered, 1 reserves screen space, 2
        // auto-hides.
        DockModeHint.Text = DockModeCombo.SelectedIndex switch
        {
            1 => "Always on screen; maximized windows stop just above it",
            2 => "Slides away; point at the bottom edge of the screen to bring it back",
            _ => "Maximized windows use the whole screen; point at the bottom edge to bring the dock back on top",
        };
    }

    /// <summary>Persist everything from the controls, then apply it live.</summary>
    private void Commit()
    {
        // Every setting is written from its control on each call, not just the one that changed.
        if (_loading) return;
        Settings.IconSize = IconSizeSlider.Value;
        Settings.Magnification = MagnificationSlider.Value;
        Settings.Theme = ThemeLight.IsChecked == true ? DockTheme.Light
                       : ThemeDark.IsChecked == true ? DockTheme.Dark
                       : DockTheme.Auto;
        Settings.ShowLabels = ShowLabelsCheck.IsChecked == true;
        Settings.ShowRecentApps = RecentAppsCheck.IsChecked == true;
        Settings.BlendAppIcons = BlendIconsCheck.IsChecked == true;
        // The three Pro features are read before being overwritten, so only a change from off to
        // on in this call triggers the upsell below.
        bool wasScene = Settings.SceneWallpaper;
        bool wasMenuBar = Settings.ShowMenuBar;
        bool wasGem = Settings.GemWindowButtons;
        Settings.SceneWallpaper = SceneCheck.IsChecked == true;
        Settings.GemWindowButtons = GemButtonsCheck.IsChecked == true;
        Settings.StartWithWindows = StartWithWindowsCheck.IsChecked == true;
        Settings.HideWindowsTaskbar = HideTaskbarCheck.IsChecked == true;
        Settings.SearchHotkey = SearchHotkeyCheck.IsChecked == true;
        // For an index from 0 to 2, exactly one of the three dock-mode flags is true.
        Settings.AutoHideDock = DockModeCombo.SelectedIndex == 2;
        Settings.HideWhenCovered = DockModeCombo.SelectedIndex == 0;
        Settings.ReserveScreenSpace = DockModeCombo.SelectedIndex == 1;
        Settings.ShowMenuBar = MenuBarCheck.IsChecked == true;
        Settings.MenuBarNowPlaying = NowPlayingCheck.IsChecked == true;
        Settings.MenuBarKeyboard = KeyboardCheck.IsChecked == true;
        NowPlayingCheck.IsEnabled = KeyboardCheck.IsEnabled = Settings.ShowMenuBar;
        // The display is stored only for a valid index. The primary display is stored as null.
        if (DisplayCombo.SelectedIndex >= 0 && DisplayCombo.SelectedIndex < _displays.Count)
        {
            var display = _displays[DisplayCombo.SelectedIndex];
            Settings.Display = display.IsPrimary ? null : display.DeviceName;
        }
        _dock.ApplySettings(reload: true);
        // The scene service is ticked only when the scene setting actually changed.
        if (Settings.SceneWallpaper != wasScene) SceneService.Tick(Settings, true);

        if (!LicenseService.Current.IsPro)
        {
            // If more than one Pro feature was turned on at once, only the first is named, in the
            // order scene, menu bar, gem buttons. The setting stays as chosen.
            string? locked = Settings.SceneWallpaper && !wasScene ? "Scenes are part of Harbor Pro"
                : Settings.ShowMenuBar && !wasMenuBar ? "The menu bar is part of Harbor Pro"
                : Settings.GemWindowButtons && !wasGem ? "Gem window buttons are part of Harbor Pro"
                : null;
            if (locked != null) UpsellWindow.Show(locked, "Your choice is saved: it comes on as soon as you unlock Pro.", null);
        }
        UpdateSceneRow();
    }

    private void UpdateSceneRow()
    {
        // Scenes are available only when the active icon set has a scene folder. Otherwise the
        // checkbox is disabled and the text says why.
        bool available = SceneService.SceneFolder(Settings.IconTheme) != null;
        SceneCheck.IsEnabled = available;
        SceneSubtitle.Text = available
            ? "The set's own scene on your desktop, changing from dawn to night through the day, and on the lock screen. Your wallpaper comes back when you turn this off."
            : "The " + Settings.IconTheme + " set has no scene yet.";
        bool pro = LicenseService.Current.IsPro;
        // For non-Pro users the three Pro-only rows carry a Pro label.
        if (!pro) SceneSubtitle.Text = "Harbor Pro: " + SceneSubtitle.Text;
        GemTitle.Text = "Gem window buttons" + (pro ? "" : "  ·  Harbor Pro");
        MenuBarTitle.Text = "Show the menu bar" + (pro ? "" : "  ·  Harbor Pro");
    }

    // --- Apps in dock -----------------------------------------------------

    private void RefreshPinned()
    {
        // Each row pairs a pin with its icon for the active set, and the preview is refreshed with
        // the same pins.
        PinnedList.ItemsSource = Settings.PinnedApps.Select(p => new PinnedRow(p, PinIcon(p))).ToList();
        UpdatePreview();
    }

    /// <summary>
    /// The list and preview are refreshed before the dock reloads with the changed pins.
    /// </summary>
    private void PinsChanged() { RefreshPinned(); _dock.ApplySettings(reload: true); }

    /// <summary>
    /// The clicked element's `Tag` holds its row. Anything else yields null, and the caller does
    /// nothing.
    /// </summary>
    private static PinnedApp? PinFrom(object sender) => (sender as FrameworkElement)?.Tag is PinnedRow r ? r.App : null;

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (PinFrom(sender) is not { } pin) return;
        Settings.PinnedApps.Remove(pin);
        PinsChanged();
    }

    private void OnMoveUp(object sender, RoutedEventArgs e) => Move(PinFrom(sender), -1);
    private void OnMoveDown(object sender, RoutedEventArgs e) => Move(PinFrom(sender), 1);

    /// <summary>
    /// Swaps the pin with its neighbour. With three pins, moving index 2 down gives `to` = 3, which
    /// is out of range, so nothing changes. A pin not found gives `from` = -1 and also nothing.
    /// </summary>
    private void Move(PinnedApp? pin, int delta)
    {
        if (pin == null) return;
        int from = Settings.PinnedApps.IndexOf(pin);
        int to = from + delta;
        if (from < 0 || to < 0 || to >= Settings.PinnedApps.Count) return;
        (Settings.PinnedApps[from], Settings.PinnedApps[to]) = (Settings.PinnedApps[to], Settings.PinnedApps[from]);
        PinsChanged();
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Pin an app, file or shortcut to the Dock",
            Filter = "Apps and shortcuts (*.exe;*.lnk)|*.exe;*.lnk|All files (*.*)|*.*",
            Multiselect = true,
        };
        // A cancelled dialog changes nothing. After adding, the dock reloads once for all chosen
        // files.
        if (dialog.ShowDialog(this) != true) return;
        foreach (var file in dialog.FileNames)
            AddPin(ShellActions.CreatePin(file));
        PinsChanged();
    }

    private void AddPin(PinnedApp pin)
    {
        // Paths are compared case-insensitively, so picking an already pinned file adds nothing.
        if (!Settings.PinnedApps.Any(p => string.Equals(p.Path, pin.Path, StringComparison.OrdinalIgnoreCase)))
            Settings.PinnedApps.Add(pin);
    }

    /// <summary>
    /// The query is cleared first, so the list opens with every unpinned app. The card scales from
    /// 0.92 to 1 with a slight overshoot.
    /// </summary>
    private void OnOpenPicker(object sender, RoutedEventArgs e)
    {
        PickerQuery.Text = "";
        FilterPicker();
        PickerOverlay.Visibility = Visibility.Visible;
        var dur = TimeSpan.FromMilliseconds(220);
        PickerOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        PickerScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new DoubleAnimation(0.92, 1, dur) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 } });
        PickerScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new DoubleAnimation(0.92, 1, dur) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 } });
        PickerQuery.Focus();
    }

    private void ClosePicker()
    {
        // Fades from the current opacity to 0, and collapses the overlay only when the fade ends.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(130));
        fade.Completed += (_, _) => PickerOverlay.Visibility = Visibility.Collapsed;
        PickerOverlay.BeginAnimation(OpacityProperty, fade);
    }

    private void OnClosePicker(object sender, RoutedEventArgs e) => ClosePicker();
    private void Picker_BackgroundClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => ClosePicker();
    /// <summary>
    /// Marking the click as handled stops it from routing further up, so a click inside the card
    /// doesn't close the picker.
    /// </summary>
    private void PickerCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;

    private void PickerQuery_TextChanged(object sender, TextChangedEventArgs e) => FilterPicker();

    /// <summary>
    /// Apps already pinned are left out by a case-insensitive path match. The query matches
    /// anywhere in the name, ignoring case and accents, so "cafe" finds "Café". An empty or blank
    /// query keeps all apps.
    /// </summary>
    private void FilterPicker()
    {
        string q = PickerQuery.Text.Trim();
        var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        var pinned = new HashSet<string>(Settings.PinnedApps.Select(p => p.Path), StringComparer.OrdinalIgnoreCase);
        var matches = AppCatalog.Apps.Where(a => !pinned.Contains(a.PinPath))
            .Where(a => q.Length == 0 || compare.IndexOf(a.Name, q, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0)
            .ToList();
        // Icons are loaded only for apps that will be listed.
        foreach (var match in matches) match.EnsureIcon();
        PickerList.ItemsSource = matches;
    }

    private void PickerList_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only clicks on an element bound to an app entry pin something.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not AppEntry app) return;
        AddPin(new PinnedApp { Name = app.Name, Path = app.PinPath });
        PinsChanged();
        ClosePicker();
    }

    /// <summary>Writes a ZIP of local diagnostics only after the user selects the destination.</summary>
    private void OnExportBugReport(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save local Harbor bug report",
            Filter = "ZIP archive|*.zip",
            FileName = $"Harbor-report-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The report is built under a unique temp name, then moved over the chosen file.
            // `finally` removes the temp file if export or move fails.
            string temp = Path.Combine(Path.GetTempPath(), $"Harbor-report-{Guid.NewGuid():N}.zip");
            try
            {
                string reportId = BugReportService.Export(temp);
                File.Move(temp, dialog.FileName, overwrite: true);
                MessageBox.Show(this, "Report " + reportId + " saved.\n\nReview the ZIP and fill in REPRODUCTION.txt before sharing with " + Product.SupportEmail + ". Logs may contain application names or error details. Nothing was uploaded.", "Harbor bug report");
            }
            finally { File.Delete(temp); }
        }
        catch (Exception ex)
        {
            // An error from any step is shown, not thrown, and the chosen file is left as it was
            // before the move.
            MessageBox.Show(this, "Could not export the report: " + ex.Message, "Harbor bug report");
        }
    }

    // --- Troubleshoot -----------------------------------------------------

    private void OnOpenDataFolder(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{SettingsService.DataDirectory}\"") { UseShellExecute = true });
    }

    // --- About ------------------------------------------------------------

    private void OnQuit(object sender, RoutedEventArgs e) => App.Quit();

    private void OnUninstall(object sender, RoutedEventArgs e) => UninstallService.Start();

    /// <summary>
    /// The work is queued on this window's dispatcher, so the handler works whichever thread raises
    /// the event. Cards and scene row are rebuilt because Pro locks depend on the license.
    /// </summary>
    private void OnLicenseChanged() => Dispatcher.BeginInvoke(() => { _ = ShowLicenseAsync(); BuildIconSetCards(); UpdateSceneRow(); });

    /// <summary>Shows what the user's copy is and sets the headline of the About page accordingly.</summary>
    private async Task ShowLicenseAsync()
    {
        // The refresh is awaited first, so the headline shows the refreshed license.
        var info = await LicenseService.RefreshAsync();
        (string title, string subtitle, string glyph, string top, string bottom, bool buy) = info.Kind switch
        {
            LicenseKind.Pro => ("Harbor Pro", "Thank you for supporting Harbor. Every update and every new icon set is included.", "\uE735", "#30D158", "#248A3D", false),
            LicenseKind.Trial => ($"Pro trial: {info.TrialDaysLeft} {(info.TrialDaysLeft == 1 ? "day" : "days")} left",
                "Everything is unlocked. Afterwards Harbor stays free as Harbor Basic; Pro keeps it all, for one payment.",
                "\uE823", "#FF9F0A", "#FF6B00", true),
            LicenseKind.Basic => ("Harbor Basic", "Your dock, apps and search are free. Pro adds every icon set, scenes, the menu bar and gem window buttons.", "\uE72E", "#0A84FF", "#5E5CE6", true),
            _ => ("Developer build", "A development build: all features are unlocked.", "\uE90F", "#8E8E93", "#48484A", false),
        };
        // Any kind other than the three listed gets the developer-build headline.
        LicenseTitle.Text = title;
        LicenseSubtitle.Text = subtitle;
        LicenseGlyph.Text = glyph;
        LicenseBadge.Background = Tint(top, bottom);
        BuyButton.Visibility = buy ? Visibility.Visible : Visibility.Collapsed;
        // The label is reset first, so a stale price isn't kept. The price is added only when
        // buying is offered and the product has a non-empty formatted price.
        BuyButton.Content = "Unlock Pro";
        if (buy && await LicenseService.ProProductAsync() is { } product && !string.IsNullOrEmpty(product.Price?.FormattedPrice))
            BuyButton.Content = "Unlock Pro · " + product.Price.FormattedPrice;
    }

    /// <summary>
    /// The button is disabled while the purchase runs and re-enabled in `finally`. The headline
    /// refreshes only after a successful purchase.
    /// </summary>
    private async void OnBuy(object sender, RoutedEventArgs e)
    {
        BuyButton.IsEnabled = false;
        try
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (await LicenseService.PurchaseProAsync(handle)) await ShowLicenseAsync();
        }
        finally { BuyButton.IsEnabled = true; }
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        // Disabled during the check, so repeated clicks don't start overlapping checks.
        UpdateButton.IsEnabled = false;
        try { await UpdateService.CheckAsync(interactive: true, owner: this); }
        finally { UpdateButton.IsEnabled = true; }
    }

    private void OnUpdatePreferences(object sender, RoutedEventArgs e)
    {
        // Update preferences are saved directly, without `Commit`, so the dock doesn't reload.
        if (_loading) return;
        Settings.AutomaticUpdates = AutomaticUpdatesCheck.IsChecked == true;
        SettingsService.Save(Settings);
    }

    private void OnUpdateChannelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Index 1 is "beta". Any other index stores "stable".
        Settings.UpdateChannel = UpdateChannelCombo.SelectedIndex == 1 ? "beta" : "stable";
        SettingsService.Save(Settings);
    }

    /// <summary>
    /// Store installs always show the fixed Store message in place of the service's status.
    /// </summary>
    private void ShowUpdateStatus() =>
        UpdateStatus.Text = UpdateService.IsStore
            ? "Microsoft Store manages updates for this installation."
            : UpdateService.Status;

    private static void Open(string target)
    {
        // Shell execute lets a URL, a mailto link or a file open in its default handler. A failure
        // is logged and not shown.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Could not open " + target, ex); }
    }

    private void OnEmailSupport(object sender, RoutedEventArgs e) => Open(Product.SupportMailto("Feedback"));

    private void OnWebsite(object sender, RoutedEventArgs e) => Open(Product.Website);

    private void OnPrivacy(object sender, RoutedEventArgs e) => Open(Product.PrivacyUrl);

    private void OnRate(object sender, RoutedEventArgs e)
    {
        // Does nothing when no review address is available.
        if (LicenseService.ReviewUri is { } uri) Open(uri.AbsoluteUri);
    }

    private void OnNotices(object sender, RoutedEventArgs e)
    {
        // The notices file is looked up in the application's base directory.
        Open(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt"));
    }

    // --- Small view models ------------------------------------------------

    /// <summary>Shown next to each app in "Apps in Dock": icon, name and what it points at.</summary>
    private sealed record PinnedRow(PinnedApp App, ImageSource? Icon)
    {
        public string Name => App.Name;
        /// <summary>
        /// Pins whose path starts with the apps-folder prefix show "Installed app". Other pins show
        /// their raw path.
        /// </summary>
        public string Path => App.Path.StartsWith(AppCatalog.AppsFolderPrefix, StringComparison.OrdinalIgnoreCase)
            ? "Installed app" : App.Path;
    }

    /// <summary>
    /// `NavEntry` ties a sidebar item to its page element. `NavItem` is what the sidebar binds to.
    /// </summary>
    private sealed record NavEntry(string Title, string Subtitle, string Glyph, Brush Tint, FrameworkElement Page);
    public sealed record NavItem(string Title, string Glyph, Brush Tint);
}
