/*
 * A topmost flyout that never takes focus, showing one cell per window in a single row so that its
 * bottom edge sits at a given point, centred on a given x. Each cell holds a title, a hover close
 * glyph, and either a live DWM thumbnail or the app icon. ShowFor filters and caps the list, sizes
 * and places the flyout, builds the cells, shows it, forces layout, then registers thumbnails
 * against the flyout's own handle. A 120 ms timer keeps it open while the pointer is over it or
 * the caller's keepAlive returns true. Dismiss stops that timer, releases the thumbnails and hides
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Harbor.Native;
using Harbor.Services;

namespace Harbor.Views;

/// <summary>
/// One flyout showing window THUMBNAILS side by side; clicking a cell
/// activates that window.
/// </summary>
public sealed class PreviewWindow : Window
{
    private const double ThumbWidth = 224;
    private const double ThumbHeight = 140;
    private const double Pad = 10;
    private const double TitleHeight = 28;
    private const double Gap = 8;
    private const int MaxWindows = 8;

    private readonly Canvas _canvas = new();
    private readonly DispatcherTimer _watch;
    /// <summary>
    /// Stays zero until SourceInitialized fires, so thumbnails can only be registered after the
    /// first Show.
    /// </summary>
    private IntPtr _hwnd;
    private List<IntPtr> _windows = new();
    /// <summary>
    /// DWM thumbnail handles currently registered; each one must pass through UnregisterThumbnails
    /// before the list is reused.
    /// </summary>
    private readonly List<IntPtr> _thumbnails = new();
    private ImageSource? _appIcon;
    private bool _dark;
    private Func<bool>? _keepAlive;
    /// <summary>
    /// Last time the pointer was inside or keepAlive held; Watch measures the 300 ms grace period
    /// from here.
    /// </summary>
    private DateTime _lastInside;

    public PreviewWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        UseLayoutRounding = true;
        Content = _canvas;
        SourceInitialized += (_, _) =>
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // No activation; hide from alt-tab; DWM rounds it like the
            // system flyouts.
            var ex = Win32.GetWindowLongPtr(_hwnd, Win32.GWL_EXSTYLE).ToInt64();
            Win32.SetWindowLongPtr(_hwnd, Win32.GWL_EXSTYLE, (IntPtr)(ex | Win32.WS_EX_NOACTIVATE | Win32.WS_EX_TOOLWINDOW));
            int cornerRound = 2;
            // The final argument is the byte size of the int passed by reference.
            Win32.DwmSetWindowAttribute(_hwnd, Win32.DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerRound, 4);
        };

        _watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _watch.Tick += (_, _) => Watch();
    }

    public IReadOnlyList<IntPtr> Windows => _windows;

    public void ShowFor(IReadOnlyList<IntPtr> windows, ImageSource? appIcon, double centerX, double bottom, bool dark, Func<bool> keepAlive)
    {
        // Only windows that still exist, and never so many that the flyout
        // runs off BOTH screen edges — wrap-to-a-second-row needs measured
        // DWM thumbnail geometry, so instead cap the count to what fits.
        int fit = (int)Math.Floor((SystemParameters.PrimaryScreenWidth - 40 - Pad * 2 + Gap) / (ThumbWidth + Gap));
        // With a 1920-DIP screen, fit = floor((1920 - 40 - 20 + 8) / 232) = floor(8.05) = 8, so at
        // most 8 windows are kept, and never fewer than 1 slot even on a very narrow screen.
        _windows = windows.Where(Win32.IsWindow).Take(Math.Max(1, Math.Min(MaxWindows, fit))).ToList();
        if (_windows.Count == 0)
        {
            Dismiss();
            return;
        }
        _appIcon = appIcon;
        _dark = dark;
        _keepAlive = keepAlive;
        Background = new SolidColorBrush(dark ? Color.FromRgb(36, 36, 39) : Color.FromRgb(244, 244, 246));

        int n = _windows.Count;
        // For n = 3 the width is 20 + 672 + 16 = 708 DIPs; the trailing Gap is dropped because
        // only n - 1 gaps fall between cells.
        Width = Pad * 2 + n * ThumbWidth + (n - 1) * Gap;
        Height = Pad * 2 + ThumbHeight + TitleHeight;
        // The bounds keep a 4-DIP margin from each edge of the primary screen.
        Left = Layout.ClampSafe(centerX - Width / 2, 4, SystemParameters.PrimaryScreenWidth - Width - 4);
        Top = bottom - Height;

        BuildCells();
        if (!IsVisible) Show();
        UpdateLayout(); // cell positions must be final before thumbnails map
        // Must follow Show, because the flyout's handle and its DPI only exist once the window has
        // been shown.
        RegisterThumbnails();

        _lastInside = DateTime.UtcNow;
        _watch.Start();
    }

    public void Dismiss()
    {
        _watch.Stop();
        UnregisterThumbnails();
        if (IsVisible) Hide();
    }

    private void Watch()
    {
        // Either condition counts as "inside" and restarts the grace clock.
        if (IsMouseOver || (_keepAlive?.Invoke() == true))
        {
            _lastInside = DateTime.UtcNow;
            return;
        }
        // Since the timer ticks every 120 ms, dismissal lands on the first tick after 300 ms
        // outside, which is about 360 ms in practice.
        if (DateTime.UtcNow - _lastInside > TimeSpan.FromMilliseconds(300))
            Dismiss();
    }

    private void BuildCells()
    {
        // Clearing also drops the icon placeholders added by the previous RegisterThumbnails.
        _canvas.Children.Clear();
        Brush title = new SolidColorBrush(_dark ? Colors.White : Color.FromRgb(28, 28, 30));
        Brush hover = new SolidColorBrush(_dark ? Color.FromArgb(38, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0));
        for (int i = 0; i < _windows.Count; i++)
        {
            var hwnd = _windows[i];
            // Cell i starts at Pad plus i strides of 232; for example, i = 2 gives 10 + 464 = 474.
            double x = Pad + i * (ThumbWidth + Gap);
            var titleText = new TextBlock
            {
                Text = Win32.GetWindowTitle(hwnd),
                Foreground = title,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 30, 0)
            };
            // X on hover — closes THIS window.
            var close = new TextBlock
            {
                Text = "\uE8BB",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = Pad,
                Foreground = title,
                Padding = new Thickness(7),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Background = Brushes.Transparent,
                ToolTip = "Close window"
            };
            close.MouseLeftButtonUp += (_, e) =>
            {
                // Marking the click handled keeps it from also reaching the cell's handler, which
                // would activate the window that is being closed.
                e.Handled = true;
                Win32.PostMessage(hwnd, Win32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                // Re-measure after the window closes: none left → dismiss,
                // otherwise rebuild with the windows that remain.
                var refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                refresh.Tick += (_, _) =>
                {
                    refresh.Stop();
                    // A flyout the user has left, or one now showing another app, is not brought back.
                    if (!IsVisible || !_windows.Contains(hwnd)) return;
                    var remaining = _windows.Where(Win32.IsWindow).ToList();
                    if (remaining.Count == 0) { Dismiss(); return; }
                    // The anchor point is rebuilt from the current geometry: the horizontal centre
                    // and the bottom edge, so the smaller flyout stays centred in the same place.
                    ShowFor(remaining, _appIcon, Left + Width / 2, Top + Height, _dark, _keepAlive!);
                };
                refresh.Start();
            };
            var cellGrid = new Grid { Height = TitleHeight, VerticalAlignment = VerticalAlignment.Top };
            cellGrid.Children.Add(titleText);
            cellGrid.Children.Add(close);
            var cell = new Border
            {
                Width = ThumbWidth,
                Height = ThumbHeight + TitleHeight,
                CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                Child = cellGrid,
                Cursor = Cursors.Hand
            };
            cell.MouseEnter += (_, _) => { cell.Background = hover; close.Visibility = Visibility.Visible; };
            cell.MouseLeave += (_, _) => { cell.Background = Brushes.Transparent; close.Visibility = Visibility.Collapsed; };
            cell.MouseLeftButtonUp += (_, _) => { WindowTracker.Activate(hwnd); Dismiss(); };
            Canvas.SetLeft(cell, x);
            Canvas.SetTop(cell, Pad);
            _canvas.Children.Add(cell);
        }
    }

    private void RegisterThumbnails()
    {
        // Releases any thumbnails from an earlier ShowFor, so that calling it again does not leave
        // stale registrations behind.
        UnregisterThumbnails();
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        for (int i = 0; i < _windows.Count; i++)
        {
            var hwnd = _windows[i];
            // Thumbnail area in DIPs, matching the Canvas layout above.
            var area = new Rect(Pad + i * (ThumbWidth + Gap) + 6, Pad + TitleHeight, ThumbWidth - 12, ThumbHeight - 6);
            if (Win32.IsIconic(hwnd))
            {
                // Minimized → no live DWM rendering; show the app icon.
                AddIconPlaceholder(area);
                continue;
            }
            // A nonzero HRESULT means registration failed, and the icon placeholder is used
            // instead.
            if (Win32.DwmRegisterThumbnail(_hwnd, hwnd, out var thumb) != 0)
            {
                AddIconPlaceholder(area);
                continue;
            }
            _thumbnails.Add(thumb);
            Win32.DwmQueryThumbnailSourceSize(thumb, out var size);
            // Clamping to 1 avoids division by zero when DWM reports an empty source size.
            double sw = Math.Max(1, size.cx), sh = Math.Max(1, size.cy);
            // The destination rectangle is in device pixels, so the DIP area is scaled by dpi
            // first. At 1.5 with a 1920×1080 source, the area becomes 318×201 px, scale =
            // min(0.166, 0.186) = 0.166, and the image is 318×179, centred with an 11 px top
            // offset.
            double scale = Math.Min(area.Width * dpi / sw, area.Height * dpi / sh);
            double w = sw * scale, h = sh * scale;
            double left = area.X * dpi + (area.Width * dpi - w) / 2;
            double top = area.Y * dpi + (area.Height * dpi - h) / 2;
            var props = new DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = Win32.DWM_TNP_RECTDESTINATION | Win32.DWM_TNP_VISIBLE | Win32.DWM_TNP_OPACITY | Win32.DWM_TNP_SOURCECLIENTAREAONLY,
                rcDestination = new RECT { Left = (int)left, Top = (int)top, Right = (int)(left + w), Bottom = (int)(top + h) },
                opacity = 255,
                fVisible = true,
                fSourceClientAreaOnly = false
            };
            Win32.DwmUpdateThumbnailProperties(thumb, ref props);
        }
    }

    private void AddIconPlaceholder(Rect area)
    {
        // Not hit-testable, so a click on the icon falls through to the cell beneath it and
        // activates the window.
        var img = new Image { Source = _appIcon, Width = 56, Height = 56, IsHitTestVisible = false };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
        Canvas.SetLeft(img, area.X + (area.Width - 56) / 2);
        Canvas.SetTop(img, area.Y + (area.Height - 56) / 2);
        _canvas.Children.Add(img);
    }

    private void UnregisterThumbnails()
    {
        foreach (var thumb in _thumbnails) Win32.DwmUnregisterThumbnail(thumb);
        _thumbnails.Clear();
    }
}
