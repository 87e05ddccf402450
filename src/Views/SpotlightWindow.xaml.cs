/*
 * A search popup. Every edit runs an instant pass (a calculation plus up to 8 apps), and a 140 ms
 * debounce timer then starts the file search. The file search rebuilds the list as instant
 * results, up to 12 files, and one web entry. One cancellation source is shared by TextChanged,
 * Dismiss and the file search, so a stale search can be stopped. The search also checks its query
 * against the current text before showing anything. Keys and clicks both reach Open, which acts by
 * result kind and then hides the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Harbor.Models;
using Harbor.Services;

namespace Harbor.Views;

/// <summary>
/// Harbor's own somewhere-to-type: shows near the top of the screen, lists calculations and
/// apps instantly, asks for file names once typing pauses, and has the web as a standing last
/// option. One text box, arrow keys, Return opens, Ctrl+Return shows in Explorer, Escape
/// clears first then leaves.
/// </summary>
public partial class SpotlightWindow : Window
{
    private readonly DispatcherTimer _debounce;
    private CancellationTokenSource? _fileSearch;

    public SpotlightWindow()
    {
        InitializeComponent();
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        // The timer stops itself, so it fires once per pause in typing; only the next TextChanged
        // starts it again.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = SearchFilesAsync(); };
        // Clicking anywhere outside deactivates the window and so hides it, like Escape on an
        // empty box.
        Deactivated += (_, _) => Dismiss();
    }

    public void Toggle(bool dark)
    {
        if (IsVisible)
        {
            Dismiss();
            return;
        }

        ApplyTheme(dark);
        Query.Text = "";

        // Centred across the primary screen, a fifth of the way down.
        Show();
        // Positioned after Show, because ActualWidth is only known once the window is laid out. On
        // a 1920-wide screen a 600-wide window gets Left 660, and at 1080 high Top is 216.
        Left = (SystemParameters.PrimaryScreenWidth - ActualWidth) / 2;
        Top = SystemParameters.PrimaryScreenHeight * 0.20;
        Activate();
        Query.Focus();
        AnimateIn();
    }

    // Scale from 96% welling up out of where it appears, so it seems to unfurl rather than
    // stamp itself down.
    private void AnimateIn()
    {
        var scale = new ScaleTransform(0.96, 0.96);
        // The origin is the horizontal centre, 30% down, so the panel grows out of roughly where
        // the text box sits.
        Panel.RenderTransformOrigin = new Point(0.5, 0.3);
        Panel.RenderTransform = scale;
        var time = TimeSpan.FromMilliseconds(180);
        var ease = new QuarticEase { EasingMode = EasingMode.EaseOut };
        Panel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, time) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, 1, time) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1, time) { EasingFunction = ease });
    }

    /// <summary>Puts text straight in the box with the caret at its end.</summary>
    public void SetQuery(string text)
    {
        Query.Text = text;
        Query.CaretIndex = text.Length;
    }

    public void Dismiss()
    {
        if (!IsVisible)
            return;
        _fileSearch?.Cancel();
        Hide();
    }

    private void ApplyTheme(bool dark)
    {
        Resources["PanelBackground"] = Brush(dark ? "#FC232326" : "#FDF6F6F8");
        Resources["PanelBorder"] = Brush(dark ? "#33FFFFFF" : "#1F000000");
        Resources["PrimaryText"] = Brush(dark ? "#FFFFFFFF" : "#FF1C1C1E");
        Resources["SecondaryText"] = Brush(dark ? "#99FFFFFF" : "#8A1C1C1E");
        Resources["HoverBackground"] = Brush(dark ? "#14FFFFFF" : "#0F000000");
        Resources["SelectedBackground"] = Brush(dark ? "#660A64D8" : "#332F7BF5");
    }

    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Freezing makes the brush immutable, so WPF does not track it for changes.
        brush.Freeze();
        return brush;
    }

    private void Query_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = Query.Text;
        Placeholder.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each keystroke cancels any file search in flight and restarts the pause, so at most one
        // search belongs to the current text.
        _fileSearch?.Cancel();
        _debounce.Stop();

        // Whitespace-only text clears the list without starting the timer. The placeholder stays
        // hidden, because it checks the untrimmed length.
        if (q.Trim().Length == 0)
        {
            ShowResults(new List<SearchResult>());
            return;
        }

        // Instant pass first, then files once typing pauses.
        ShowResults(InstantResults(q));
        _debounce.Start();
    }

    private static List<SearchResult> InstantResults(string q)
    {
        var list = new List<SearchResult>();
        var math = SearchService.TryCalculate(q);
        if (math != null)
            list.Add(math);
        list.AddRange(SearchService.SearchApps(q, 8));
        return list;
    }

    private async Task SearchFilesAsync()
    {
        var q = Query.Text;
        // Each search gets its own source; the one it replaces was already cancelled by
        // TextChanged.
        var cts = new CancellationTokenSource();
        _fileSearch = cts;

        List<SearchResult> files;
        try
        {
            files = await SearchService.SearchFilesAsync(q, cts.Token, 12);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Text can change between the await and here without cancelling this source. Comparing
        // against the box catches that, so old files never overwrite newer results.
        if (cts.IsCancellationRequested || q != Query.Text)
            return; // a newer query has taken over

        foreach (var file in files)
            file.Icon = IconOverrides.For(file.Target) ?? IconService.Get(file.Target, 64);

        // The instant pass is recomputed, so the final order is calculation, apps, files, then
        // web.
        var results = InstantResults(q);
        results.AddRange(files);
        results.Add(SearchService.WebSearch(q));
        ShowResults(results);
    }

    private void ShowResults(List<SearchResult> results)
    {
        // Keep the highlight on the same line if that line survived the refresh - the
        // instant and file passes must not make the cursor jump.
        var selected = Results.SelectedItem as SearchResult;
        Results.ItemsSource = results;
        var any = results.Count > 0;
        Divider.Visibility = Hint.Visibility = Results.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        if (!any)
            return;

        // Matching is by Target. An app highlighted third in the instant list stays highlighted
        // after files arrive, even if its position changes; otherwise the first row is chosen.
        var keep = selected == null ? null : results.FirstOrDefault(r => r.Target == selected.Target);
        Results.SelectedItem = keep ?? results[0];
    }

    private void Query_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                if (Query.Text.Length > 0)
                    Query.Text = ""; // first escape clears, second leaves
                else
                    Dismiss();
                e.Handled = true;
                break;
            case Key.Down:
                MoveSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                MoveSelection(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                if (Results.SelectedItem is SearchResult result)
                    Open(result, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
                e.Handled = true;
                break;
        }
    }

    private void MoveSelection(int delta)
    {
        if (Results.Items.Count == 0)
            return;
        // There is no wrap-around. From an unselected list (index -1), Down lands on row 0, and Up
        // at the top stays there.
        Results.SelectedIndex = Math.Clamp(Results.SelectedIndex + delta, 0, Results.Items.Count - 1);
        Results.ScrollIntoView(Results.SelectedItem);
    }

    private void Results_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not SearchResult result)
            return;
        Open(result, reveal: false);
    }

    private void Open(SearchResult result, bool reveal)
    {
        try
        {
            switch (result.Kind)
            {
                case SearchResultKind.App:
                    ShellActions.Launch(new PinnedApp { Name = result.Title, Path = result.Target });
                    break;
                // This guarded case must stay above the general file case, since the first match
                // wins. Ctrl+Return on an app or calculation still launches or copies.
                case SearchResultKind.File or SearchResultKind.Folder when reveal:
                    ShellActions.ShowInExplorer(result.Target);
                    break;
                case SearchResultKind.File or SearchResultKind.Folder or SearchResultKind.Web:
                    Process.Start(new ProcessStartInfo(result.Target) { UseShellExecute = true });
                    break;
                case SearchResultKind.Calculation:
                    // For a calculation, Target holds the text that gets copied.
                    Clipboard.SetText(result.Target);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error($"Could not open {result.Target}", ex);
        }

        // The window hides even when opening failed; the failure only reaches the log.
        Dismiss();
    }
}
