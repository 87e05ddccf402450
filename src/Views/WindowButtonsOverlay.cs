using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Harbor.Native;
using Harbor.Services;

namespace Harbor.Views;

/// <summary>
/// Gem buttons laid over another window's caption buttons, on a patch of its title-bar colour
/// that hides the system buttons below. It never takes focus, so the window it sits on stays
/// the foreground one while a gem is clicked.
/// </summary>
public sealed class WindowButtonsOverlay : Window
{
    private const double GemSize = 14;

    private readonly Grid _root = new();
    private readonly Border _minimize;
    private readonly Border _maximize;
    private readonly List<(Border Cell, System.Windows.Shapes.Path Glyph)> _gems = new();
    private nint _target;
    private Border? _pressed;
    /// <summary>Whether the controller wants the overlay up; covering hides it only meanwhile.</summary>
    private bool _shown;
    private bool _covered;

    /// <summary>The overlay's own HWND, zero until it is first shown.</summary>
    public nint Handle { get; private set; }

    /// <summary>A gem is held down with the left button, so the overlay must not move under it.</summary>
    public bool IsPressed => _pressed != null;

    public WindowButtonsOverlay()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        UseLayoutRounding = true;

        // Same colours and order as the menu bar's gems: close, minimize, maximize.
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(MakeGem(Color.FromRgb(0xFF, 0x5F, 0x57), Color.FromRgb(0xD9, 0x3B, 0x32), Close(GemSize), "Close window",
            WindowActions.Close));
        _minimize = MakeGem(Color.FromRgb(0xFE, 0xBC, 0x2E), Color.FromRgb(0xD6, 0x95, 0x18), Minimize(GemSize), "Minimize",
            WindowActions.Minimize);
        row.Children.Add(_minimize);
        _maximize = MakeGem(Color.FromRgb(0x28, 0xC8, 0x40), Color.FromRgb(0x14, 0xA0, 0x2A), Maximize(GemSize), "Fill screen or restore",
            WindowActions.ToggleMaximize);
        row.Children.Add(_maximize);
        _root.Children.Add(row);
        // The glyphs show only while the pointer is over the overlay, and disabled gems keep
        // theirs hidden.
        _root.MouseEnter += (_, _) => _gems.ForEach(g => g.Glyph.Opacity = g.Cell.IsEnabled ? 1 : 0);
        _root.MouseLeave += (_, _) => _gems.ForEach(g => g.Glyph.Opacity = 0);
        Content = _root;

        SourceInitialized += (_, _) =>
        {
            Handle = new WindowInteropHelper(this).Handle;
            // No activation on click; a tool window has no taskbar button and stays out of alt-tab.
            var ex = Win32.GetWindowLongPtr(Handle, Win32.GWL_EXSTYLE).ToInt64();
            Win32.SetWindowLongPtr(Handle, Win32.GWL_EXSTYLE, (nint)(ex | Win32.WS_EX_NOACTIVATE | Win32.WS_EX_TOOLWINDOW));
        };
    }

    /// <summary>An × across the middle of a gem <paramref name="size"/> wide.</summary>
    public static Geometry Close(double size)
    {
        double a = size * 0.3, b = size - a;
        return Frozen(new GeometryGroup
        {
            Children = { new LineGeometry(new Point(a, a), new Point(b, b)), new LineGeometry(new Point(b, a), new Point(a, b)) }
        });
    }

    /// <summary>A level dash through a gem's centre.</summary>
    public static Geometry Minimize(double size)
        => Frozen(new LineGeometry(new Point(size * 0.27, size / 2), new Point(size * 0.73, size / 2)));

    /// <summary>A small square, the system's own maximize mark.</summary>
    public static Geometry Maximize(double size)
        => Frozen(new RectangleGeometry(new Rect(size * 0.32, size * 0.32, size * 0.36, size * 0.36)));

    private static Geometry Frozen(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Blends per channel, alpha included: t = 0 gives <paramref name="a"/>, 1 gives
    /// <paramref name="b"/>, and 0.5 of black and white gives (128, 128, 128).
    /// </summary>
    public static Color Mix(Color a, Color b, double t)
    {
        byte Lerp(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        return Color.FromArgb(Lerp(a.A, b.A), Lerp(a.R, b.R), Lerp(a.G, b.G), Lerp(a.B, b.B));
    }

    /// <summary>
    /// Puts the overlay over <paramref name="target"/>'s caption buttons at <paramref name="rect"/>,
    /// in screen pixels. Gems for boxes the window lacks are shown disabled.
    /// </summary>
    public void ShowOver(nint target, Rect rect, Color titleBar, bool canMinimize, bool canMaximize)
    {
        _target = target;
        SetTitleBarColor(titleBar);
        _minimize.IsEnabled = canMinimize;
        _maximize.IsEnabled = canMaximize;
        // The HWND must exist before it can be placed in pixels; showing first would flash the
        // overlay at a default position.
        new WindowInteropHelper(this).EnsureHandle();
        MoveTo(rect);
        _shown = true;
        if (!_covered && !IsVisible) Show();
    }

    /// <summary>Moves and sizes the overlay to <paramref name="rect"/>, in screen pixels.</summary>
    public void MoveTo(Rect rect)
    {
        if (Handle == nint.Zero) return;
        int x = (int)Math.Round(rect.X), y = (int)Math.Round(rect.Y);
        int w = (int)Math.Round(rect.Width), h = (int)Math.Round(rect.Height);
        var dpi = Win32.GetDpiForWindow(Handle);
        Win32.SetWindowPos(Handle, Win32.HWND_TOPMOST, x, y, w, h, Win32.SWP_NOACTIVATE);
        // Landing on a monitor with another DPI makes WPF resize the window to its own
        // suggestion, so the exact pixels are set once more.
        if (Win32.GetDpiForWindow(Handle) != dpi)
            Win32.SetWindowPos(Handle, Win32.HWND_TOPMOST, x, y, w, h, Win32.SWP_NOACTIVATE);
        // The content is laid out in DIPs: 138 x 45 pixels at 150 % is 92 x 30.
        double scale = Win32.GetDpiForWindow(Handle) / 96.0;
        _root.Width = w / scale;
        _root.Height = h / scale;
    }

    public void HideOverlay()
    {
        _shown = false;
        _pressed?.ReleaseMouseCapture();
        if (IsVisible) Hide();
    }

    /// <summary>Another topmost window may have come up since; this restacks without activating.</summary>
    public void RaiseToTop()
    {
        if (Handle == nint.Zero) return;
        Win32.SetWindowPos(Handle, Win32.HWND_TOPMOST, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }

    public void SetTitleBarColor(Color color) => _root.Background = new SolidColorBrush(color);

    /// <summary>
    /// While another window lies over the title bar the whole overlay is hidden, gems and patch
    /// alike: being topmost, it would otherwise sit on top of that window.
    /// </summary>
    public void SetCovered(bool covered)
    {
        if (covered == _covered) return;
        _covered = covered;
        if (!_shown) return;
        if (covered) Hide();
        else Show();
    }

    private Border MakeGem(Color baseColor, Color edgeColor, Geometry glyph, string tip, Action<nint> action)
    {
        var glossy = new Ellipse
        {
            Fill = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.78), Center = new Point(0.5, 0.62), RadiusX = 0.62, RadiusY = 0.62,
                GradientStops = { new GradientStop(Mix(baseColor, Colors.White, 0.45), 0), new GradientStop(baseColor, 0.55), new GradientStop(edgeColor, 1) },
            },
            // A hairline of the rim colour keeps the disc crisp against any title bar.
            Stroke = new SolidColorBrush(Mix(edgeColor, Colors.Black, 0.25)),
            StrokeThickness = 0.7,
        };
        var mark = new System.Windows.Shapes.Path
        {
            Data = glyph,
            Stroke = new SolidColorBrush(Mix(edgeColor, Colors.Black, 0.6)),
            StrokeThickness = 1.3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Opacity = 0, IsHitTestVisible = false,
        };
        var disc = new Grid { Width = GemSize, Height = GemSize, VerticalAlignment = VerticalAlignment.Center };
        disc.Children.Add(glossy);
        disc.Children.Add(mark);

        // The cell spans the overlay's full height, so a click anywhere above or below a gem
        // still lands on it.
        var cell = new Border
        {
            Padding = new Thickness(4, 0, 4, 0),
            Background = Brushes.Transparent,
            ToolTip = tip,
            Cursor = Cursors.Hand,
            Child = disc
        };
        cell.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            _pressed = cell;
            cell.CaptureMouse();
        };
        cell.MouseLeftButtonUp += (_, e) =>
        {
            if (_pressed != cell) return;
            e.Handled = true;
            cell.ReleaseMouseCapture();
            // Letting go away from the gem cancels, as with any button.
            var p = e.GetPosition(cell);
            if (p.X < 0 || p.Y < 0 || p.X > cell.ActualWidth || p.Y > cell.ActualHeight) return;
            try
            {
                action(_target);
            }
            catch (Exception ex)
            {
                Log.Error($"Window gem '{tip}' failed", ex);
            }
        };
        cell.LostMouseCapture += (_, _) => _pressed = null;
        cell.IsEnabledChanged += (_, _) =>
        {
            glossy.Opacity = cell.IsEnabled ? 1.0 : 0.35;
            cell.Cursor = cell.IsEnabled ? Cursors.Hand : Cursors.Arrow;
        };
        _gems.Add((cell, mark));
        return cell;
    }
}
