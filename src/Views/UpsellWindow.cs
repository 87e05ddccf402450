using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Harbor.Services;

namespace Harbor.Views;

/// <summary>
/// The small "unlock Pro" prompt: what Pro brings back, with a button to the Store's purchase
/// window and one to dismiss it. Only the Store decides Pro; this window just waits to hear it.
/// </summary>
public sealed class UpsellWindow : Window
{
    private readonly Button _unlock;
    private bool _closed;

    /// <summary>Shows a new prompt; <paramref name="icons"/> are drawn in a row under the message, nulls skipped.</summary>
    public static void Show(string title, string message, IEnumerable<ImageSource?>? icons = null)
        => new UpsellWindow(title, message, icons).Show();

    private UpsellWindow(string title, string message, IEnumerable<ImageSource?>? icons)
    {
        Title = title;
        // The Fluent theme in System mode follows Windows' light or dark app setting.
        ThemeMode = ThemeMode.System;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;

        var body = new StackPanel { Width = 380, Margin = new Thickness(24) };
        body.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        body.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });

        var strip = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        foreach (var icon in icons ?? [])
        {
            if (icon == null) continue;
            var image = new Image { Source = icon, Width = 40, Height = 40, Margin = new Thickness(3) };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            strip.Children.Add(image);
        }
        if (strip.Children.Count > 0) body.Children.Add(strip);

        _unlock = new Button { Content = "Unlock Pro", IsDefault = true, Padding = new Thickness(16, 6, 16, 6) };
        _unlock.Click += Unlock_Click;
        var later = new Button
        {
            Content = "Not now",
            IsCancel = true,
            Padding = new Thickness(16, 6, 16, 6),
            Margin = new Thickness(8, 0, 0, 0)
        };
        later.Click += (_, _) => Close();
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 24, 0, 0),
            Children = { _unlock, later }
        });
        Content = body;

        // Pro can also arrive without this window's purchase - another prompt, or the Store
        // confirming on a refresh - and the prompt closes then too.
        LicenseService.Changed += License_Changed;
        Closed += (_, _) =>
        {
            _closed = true;
            LicenseService.Changed -= License_Changed;
        };
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the Store's window is up, so a second click does not start another
        // purchase.
        _unlock.IsEnabled = false;
        bool pro = await LicenseService.PurchaseProAsync(new WindowInteropHelper(this).Handle);
        // "Not now" may have closed the prompt while the Store's window was open.
        if (_closed) return;
        if (pro) Close();
        else _unlock.IsEnabled = true;
    }

    // Changed is raised wherever a refresh finished, so the dispatcher brings it to this window's
    // thread.
    private void License_Changed() => Dispatcher.BeginInvoke(() =>
    {
        if (!_closed && LicenseService.Current.Kind == LicenseKind.Pro) Close();
    });
}
