using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Harbor.Services;

namespace Harbor.Views;

/// <summary>
/// Harbor's own grid over a folder - the stack a dock gives a folder tile, here as a popup
/// window above the taskbar. Clicking a folder tile dives in with a back button rather than
/// spawning another window.
/// </summary>
public sealed class StackWindow : Window
{
    /// <summary>
    /// Only the newest 60 entries are listed; older ones do not appear in the grid.
    /// </summary>
    private const int MaxItems = 60; // a folder that big wants Files, not a grid
    private const double TileWidth = 100;
    private const double TileHeight = 104;
    private const double Columns = 5;

    private readonly Border _panel;
    private readonly TextBlock _title;
    private readonly Button _back;
    private readonly WrapPanel _grid;
    private readonly ScrollViewer _scroller;
    private readonly TextBlock _empty;
    private readonly Stack<string> _history = new();
    private readonly ScaleTransform _pop;
    private string _folder = "";
    /// <summary>
    /// True while the fade-out runs, so a second Dismiss during it does not start another fade or
    /// another Hide.
    /// </summary>
    private bool _closing;

    /// <summary>The folder menu's own folder - opening one of its subfolders mustn't rebind it.</summary>
    public string? RootFolder { get; private set; }

    public StackWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;

        // A bare face for the header buttons: the default chrome's grey and blue hover would
        // clash with a dark panel. The hover tint is ApplyTheme's, read when the pointer arrives.
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        face.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        face.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var bare = new ControlTemplate(typeof(Button)) { VisualTree = face };
        Button HeaderButton(object content)
        {
            var button = new Button
            {
                Content = content,
                Template = bare,
                Background = Brushes.Transparent,
                Padding = new Thickness(8, 4, 8, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            button.MouseEnter += (_, _) => button.Background = _hover;
            button.MouseLeave += (_, _) => button.Background = Brushes.Transparent;
            return button;
        }

        _back = HeaderButton("\uE72B");
        _back.FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        _back.FontSize = 12;
        _back.ToolTip = "Back";
        _back.Visibility = Visibility.Collapsed;
        _back.Click += Back_Click;
        var open = HeaderButton("Open in Explorer");
        open.FontSize = 12;
        // ApplyTheme colours only the back button, so this one borrows its colour.
        open.SetBinding(ForegroundProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = _back });
        open.Click += Open_Click;
        _title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        // Capped at the grid's width, so a long folder name is trimmed rather than widening the popup.
        var header = new DockPanel { MaxWidth = Columns * TileWidth, Margin = new Thickness(4, 2, 4, 6) };
        DockPanel.SetDock(_back, Dock.Left);
        DockPanel.SetDock(open, Dock.Right);
        header.Children.Add(_back);
        header.Children.Add(open);
        header.Children.Add(_title);

        // Five 100-wide tiles to a row, and at most four rows before the grid scrolls.
        _grid = new WrapPanel { Width = Columns * TileWidth };
        _scroller = new ScrollViewer
        {
            Content = _grid,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = TileHeight * 4
        };
        // As wide as the grid, so an empty folder does not shrink the popup.
        _empty = new TextBlock
        {
            Text = "This folder is empty",
            Width = Columns * TileWidth,
            TextAlignment = TextAlignment.Center,
            Opacity = 0.6,
            Margin = new Thickness(0, 36, 0, 36)
        };

        _pop = new ScaleTransform(1, 1);
        _panel = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            // Room for the pop's overshoot, which would otherwise be clipped at the window's edge.
            Margin = new Thickness(6),
            // Grows out of the bottom centre, where the dock tile is.
            RenderTransformOrigin = new Point(0.5, 1),
            RenderTransform = _pop,
            Child = new StackPanel { Children = { header, _scroller, _empty } }
        };
        Content = _panel;

        Deactivated += Window_Deactivated;
        KeyDown += Window_KeyDown;
    }

    public void ShowFolder(string folder, double anchorX, double bottom, bool dark)
    {
        RootFolder = folder;
        _history.Clear();
        ApplyTheme(dark);
        Navigate(folder);

        _closing = false;
        // Resets window opacity in case an earlier animation or dismissal left it lowered.
        Opacity = 1;
        Show();
        // Forces a layout pass so ActualWidth and ActualHeight are real before positioning; the
        // bottom edge sits on 'bottom', and the window stays at least 4 px inside the screen's
        // sides.
        UpdateLayout();
        Left = Layout.ClampSafe(anchorX - ActualWidth / 2, 4, SystemParameters.PrimaryScreenWidth - ActualWidth - 4);
        Top = bottom - ActualHeight;
        Activate();

        var dur = TimeSpan.FromMilliseconds(240);
        // Back easing overshoots slightly past full size before settling, giving the popup a small
        // spring.
        var back = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 };
        _pop.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.85, 1, dur) { EasingFunction = back });
        _pop.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.85, 1, dur) { EasingFunction = back });
        _panel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
    }

    public void Dismiss()
    {
        if (!IsVisible || _closing)
            return;
        _closing = true;

        // Animate the fade ourselves rather than letting Hide() cut it off.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(130));
        // _closing is cleared only once the fade finishes, so ShowFolder must reset it itself if
        // it is called mid-fade.
        fade.Completed += (_, _) => { Hide(); _closing = false; };
        _panel.BeginAnimation(OpacityProperty, fade);
    }

    private void ApplyTheme(bool dark)
    {
        var text = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(28, 28, 30));
        // Stored so tiles built later by Navigate pick up the current theme's text colour and
        // hover colour.
        _text = text;
        _hover = new SolidColorBrush(dark
            ? Color.FromArgb(38, 255, 255, 255)
            : Color.FromArgb(20, 0, 0, 0));
        _panel.Background = new SolidColorBrush(dark
            ? Color.FromArgb(238, 38, 38, 41)
            : Color.FromArgb(242, 247, 247, 249));
        _panel.BorderBrush = new SolidColorBrush(dark
            ? Color.FromArgb(48, 255, 255, 255)
            : Color.FromArgb(26, 0, 0, 0));
        _title.Foreground = text;
        _empty.Foreground = text;
        _back.Foreground = text;
    }

    private Brush _text = Brushes.White;
    private Brush _hover = Brushes.Transparent;

    private void Navigate(string folder)
    {
        _folder = folder;
        // Read before listing, so an unreadable folder still shows its name above the empty
        // message.
        _title.Text = new DirectoryInfo(folder).Name;
        _back.Visibility = _history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _grid.Children.Clear();
        _scroller.ScrollToTop();

        List<FileSystemInfo> entries;
        try
        {
            // Newest first - what a folder's for being glanced at is what changed.
            entries = new DirectoryInfo(folder).EnumerateFileSystemInfos()
                .Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(MaxItems)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Error($"Could not list {folder}", ex);
            // Any listing failure falls through to the empty state rather than leaving the
            // previous folder's tiles on screen.
            entries = new List<FileSystemInfo>();
        }

        _empty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _scroller.Visibility = entries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var entry in entries)
            _grid.Children.Add(Tile(entry));
    }

    private void GoBack()
    {
        if (_history.Count == 0)
            return;
        var folder = _history.Pop();
        Navigate(folder);
        // Redundant with Navigate, which already set the back button from the history after the
        // pop.
        _back.Visibility = _history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private FrameworkElement Tile(FileSystemInfo entry)
    {
        var image = new Image { Width = 56, Height = 56, Margin = new Thickness(0, 6, 0, 4) };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        // At Background priority, so every tile is laid out before any icon is decoded -
        // a folder with many entries otherwise steps through what it's about to show.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            image.Source = IconOverrides.For(entry.FullName) ?? IconService.Get(entry.FullName, 128));

        var label = new TextBlock
        {
            Text = entry is FileInfo fi ? Path.GetFileNameWithoutExtension(fi.Name) : entry.Name,
            Foreground = _text,
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 32,
            Margin = new Thickness(4, 0, 4, 4)
        };

        var stack = new StackPanel { Children = { image, label } };
        var tile = new Border
        {
            Width = 96,
            Height = TileWidth,
            Margin = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = stack,
            ToolTip = entry.Name
        };
        tile.MouseEnter += (_, _) => tile.Background = _hover;
        tile.MouseLeave += (_, _) => tile.Background = Brushes.Transparent;
        tile.MouseLeftButtonUp += (_, _) =>
        {
            if (entry is DirectoryInfo)
            {
                // Into a subfolder, dock-style - no new window to pile up in the taskbar.
                _history.Push(_folder);
                Navigate(entry.FullName);
            }
            else
            {
                try
                {
                    Process.Start(new ProcessStartInfo(entry.FullName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Log.Error($"Could not open {entry.FullName}", ex);
                }

                // Only files close the popup; entering a folder keeps it open.
                Dismiss();
            }
        };
        return tile;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => GoBack();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // The path is wrapped in quotes so a folder with spaces reaches ShellActions.Open as one
        // argument.
        ShellActions.Open($"\"{_folder}\"");
        Dismiss();
    }

    private void Window_Deactivated(object? sender, EventArgs e) => Dismiss();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Dismiss();
        else if (e.Key == Key.Back && _history.Count > 0)
            GoBack();
    }
}
