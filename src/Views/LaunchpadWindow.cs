/*
 * Shows a full-screen launcher over a blurred capture of the screen, lists catalog apps filtered
 * by a search query, and launches or pins them on click, Enter or context menu. Toggle opens or
 * dismisses. Open loads the catalog, queues icon loading, resets the query and fades in, while
 * Dismiss fades and scales out and then closes the window. The _closing flag links the two, so
 * repeated dismiss triggers, such as deactivation during the exit animation, start only one close.
 * Pin changes go through the dock passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Harbor.Models;
using Harbor.Services;

namespace Harbor.Views;

/// <summary>
/// The Launchpad overlay: a blur of the current screen with a search box and a grid of every installed app.
/// </summary>
public partial class LaunchpadWindow : Window
{
    private readonly DockWindow _dock;
    /// <summary>
    /// Snapshot of the catalog taken on each Open; filtering always starts from this list.
    /// </summary>
    private IReadOnlyList<AppEntry> _all = Array.Empty<AppEntry>();
    private bool _closing;

    public LaunchpadWindow(DockWindow dock)
    {
        _dock = dock;
        InitializeComponent();
        // Switching to another window dismisses the overlay.
        Deactivated += (_, _) => Dismiss();
    }

    public void Toggle()
    {
        if (IsVisible) Dismiss();
        else Open();
    }

    private void Open()
    {
        Backdrop.Source = ScreenCapture.CaptureBlurred(6, 14);
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
        // A bottom margin equal to the dock's occupied height keeps the grid from sitting under
        // the dock.
        AppsScroller.Margin = new Thickness(0, 0, 0, _dock.OccupiedHeight);

        _all = AppCatalog.Apps;
        // Icons load one per dispatcher call at background priority, so the window can appear
        // before every icon is ready.
        foreach (var app in _all) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, app.EnsureIcon);

        Query.Text = "";
        ApplyFilter();
        // Cleared before showing so that a Dismiss after this Open is not ignored.
        _closing = false;
        Show();
        Activate();
        Query.Focus();
        Animate(1, 1, 180);
    }

    public void Dismiss()
    {
        if (!IsVisible || _closing) return;
        _closing = true;
        Animate(0, 1.06, 140, () =>
        {
            Backdrop.Source = null;
            Close();
        });
    }

    private void Animate(double opacity, double scale, int ms, Action? completed = null)
    {
        var duration = TimeSpan.FromMilliseconds(ms);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var fade = new DoubleAnimation(opacity, duration) { EasingFunction = ease };
        // Only the opacity animation reports completion; the scale animations share its duration
        // and easing.
        if (completed != null) fade.Completed += (_, _) => completed();
        Root.BeginAnimation(OpacityProperty, fade);
        ContentScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, duration) { EasingFunction = ease });
        ContentScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, duration) { EasingFunction = ease });
    }

    private void ApplyFilter()
    {
        var q = Query.Text.Trim();
        Placeholder.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var compare = CultureInfo.CurrentCulture.CompareInfo;
        // Matches anywhere in the name, ignoring case and nonspacing marks, so a query of "cafe"
        // finds "Café".
        var filtered = q.Length == 0
            ? _all
            : _all.Where(a => compare.IndexOf(a.Name, q, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToList();
        AppsGrid.ItemsSource = filtered;
        EmptyText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Query_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void Query_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape first clears a non-empty query; a second press dismisses.
            if (Query.Text.Length > 0) Query.Text = "";
            else Dismiss();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && AppsGrid.ItemsSource is IReadOnlyList<AppEntry> results && results.Count > 0)
        {
            Launch(results[0]);
            e.Handled = true;
        }
    }

    private static AppEntry? AppFrom(object source) => (source as FrameworkElement)?.DataContext as AppEntry;

    private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (AppFrom(e.OriginalSource) is { } app) { Launch(app); return; }
        if (!SearchBox.IsMouseOver) Dismiss();   // clicking the empty backdrop closes
    }

    private void Root_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (AppFrom(e.OriginalSource) is not { } app) return;
        var menu = new ContextMenu();
        var open = new MenuItem { Header = "Open" };
        open.Click += (_, _) => Launch(app);
        menu.Items.Add(open);
        // Pin state is read once when the menu is built, comparing paths case-insensitively.
        var pinned = App.Settings.PinnedApps.Any(p => string.Equals(p.Path, app.PinPath, StringComparison.OrdinalIgnoreCase));
        var pin = new MenuItem { Header = pinned ? "Remove from Dock" : "Add to Dock" };
        pin.Click += (_, _) =>
        {
            if (pinned) _dock.RemovePin(app.PinPath);
            else _dock.AddPin(new PinnedApp { Name = app.Name, Path = app.PinPath });
        };
        menu.Items.Add(pin);
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void Launch(AppEntry app)
    {
        ShellActions.Launch(new PinnedApp { Name = app.Name, Path = app.PinPath });
        Dismiss();
    }
}
