/*
 * Checks a per-channel release feed on a timer or on request and, for non-Store installs,
 * downloads, verifies and launches an installer before quitting the app. Start runs a background
 * loop that waits 30 seconds, then calls CheckAsync every six hours while automatic updates are
 * enabled. Stop cancels the shared Lifetime token, which ends that loop and any running check.
 * CheckAsync reads a size-capped feed, passes it with a bundled public key to
 * UpdateManifest.Parse, asks the user, streams the installer into a new folder and verifies it.
 * Each step reports through SetStatus, which updates Status and raises Changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Harbor.Updates;

namespace Harbor.Services;

/// <summary>
/// Harbor's update system. Direct installs download a small signed manifest,
/// verify it and the installer, then run the installer silently in upgrade mode.
/// Store installs never self-replace.
/// </summary>
internal static class UpdateService
{
    private static readonly HttpClient Client = new HttpClient();
    /// <summary>
    /// Allows one check at a time; a second caller skips the check instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
    private static readonly CancellationTokenSource Lifetime = new CancellationTokenSource();
    /// <summary>
    /// Holds "channel:version" for the last release the user was asked about, so background checks
    /// ask only once per release.
    /// </summary>
    private static string? _notifiedVersion;

    public static bool IsStore => LicenseService.IsPackaged;
    public static string Status { get; private set; } = IsStore ? "Managed by Microsoft Store." : "Not checked yet.";
    public static event Action? Changed;

    public static void Start()
    {
        // Store installs and dev mode never run the timed loop, though CheckAsync can still be
        // called directly.
        if (IsStore || App.DevMode) return;
        _ = BackgroundAsync();
    }

    public static void Stop() => Lifetime.Cancel();

    private static void SetStatus(string text)
    {
        Status = text;
        // Status is set before Changed fires, so handlers read the new text.
        Changed?.Invoke();
    }

    private static async Task BackgroundAsync()
    {
        try
        {
            // Waiting on Lifetime.Token means Stop ends this loop through the
            // OperationCanceledException caught below.
            await Task.Delay(TimeSpan.FromSeconds(30), Lifetime.Token);
            while (!Lifetime.IsCancellationRequested)
            {
                // The setting is read on every pass, so turning it off skips later checks without
                // stopping the loop.
                if (App.Settings.AutomaticUpdates)
                    await CheckAsync(interactive: false);
                await Task.Delay(TimeSpan.FromHours(6), Lifetime.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Error("Background update check failed", ex); }
    }

    public static async Task CheckAsync(bool interactive, Window? owner = null)
    {
        if (IsStore)
        {
            Process.Start(new ProcessStartInfo("ms-windows-store://downloadsandupdates") { UseShellExecute = true });
            return;
        }
        // This return comes before the try, so Gate is released only by a call that actually
        // acquired it.
        if (!await Gate.WaitAsync(0)) return;

        string? download = null;
        try
        {
            SetStatus("Checking for updates…");
            // An unrecognized channel setting falls back to "stable".
            string channel = Harbor.Updates.UpdateManifest.IsChannel(App.Settings.UpdateChannel)
                ? App.Settings.UpdateChannel : "stable";

            // Cancelled either by Stop or after 30 seconds; covers the feed request, the feed read
            // and the key read.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var response = await Client.GetAsync("https://updates.example/harbor/channels/" + channel + ".json",
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // A 404 is reported as "nothing published" rather than as an error.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                SetStatus("No verified direct-download releases have been published yet.");
                if (interactive) Show(owner, Status, MessageBoxButton.OK);
                return;
            }
            response.EnsureSuccessStatusCode();
            // The feed is capped at 128 KiB (131072 bytes) before any parsing.
            byte[] feed = await ReadLimitedAsync(response, 128 * 1024, timeout.Token);
            string publicKey = await File.ReadAllTextAsync(
                Path.Combine(AppContext.BaseDirectory, "Assets", "Updates", "release-public.pem"),
                timeout.Token);
            // An assembly without a version is treated as 1.0.0.0.
            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
            UpdateRelease? release = UpdateManifest.Parse(feed, publicKey, channel, current, DateTimeOffset.UtcNow);

            // A null result is treated as already up to date.
            if (release is null)
            {
                SetStatus("You have the latest published version for this channel.");
                if (interactive) Show(owner, Status, MessageBoxButton.OK);
                return;
            }

            SetStatus($"{Product.Name} {release.Version} is available ({channel}).");
            if (!interactive && _notifiedVersion == channel + ":" + release.Version) return;
            _notifiedVersion = channel + ":" + release.Version;
            if (Show(owner, Status + "\n\n" + release.Notes + "\n\nDownload and install now? " + Product.Name + " will restart; your settings are kept.",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            // A fresh GUID folder per attempt lets FileMode.CreateNew below succeed.
            string folder = Path.Combine(SettingsService.DataDirectory, "Updates", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // From here until the installer starts, the finally block deletes this folder.
            download = folder;
            string installer = Path.Combine(folder, "Harbor-Setup.exe");

            SetStatus("Downloading update…");
            using (var downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token))
            {
                // The download gets its own 10-minute limit, which is separate from the 30-second
                // feed limit.
                downloadTimeout.CancelAfter(TimeSpan.FromMinutes(10));
                using var downloadResponse = await Client.GetAsync(release.Url,
                    HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token);
                downloadResponse.EnsureSuccessStatusCode();
                long? length = downloadResponse.Content.Headers.ContentLength;
                // This only applies when the server sends Content-Length; the loop below enforces
                // the upper bound either way.
                if (length is long known && known != release.Bytes)
                    throw new InvalidDataException("The update size does not match.");
                await using (var input = await downloadResponse.Content.ReadAsStreamAsync(downloadTimeout.Token))
                await using (var output = new FileStream(installer, FileMode.CreateNew, FileAccess.Write,
                           FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int r;
                    while ((r = await input.ReadAsync(buffer, downloadTimeout.Token)) > 0)
                    {
                        total += r;
                        // Stops as soon as the bytes received exceed the manifest size, before the
                        // extra data is written.
                        if (total > release.Bytes) throw new InvalidDataException("The update is larger than expected.");
                        await output.WriteAsync(buffer.AsMemory(0, r), downloadTimeout.Token);
                    }
                    await output.FlushAsync(downloadTimeout.Token);
                }

                SetStatus("Verifying update…");
                // While this handle is open with FileShare.Read, other opens that ask for write
                // access fail during verification and launch.
                using (var verifyStream = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    await UpdateManifest.VerifyFileAsync(installer, release, downloadTimeout.Token);
                    await Task.Run(() => InstallerTrust.Verify(installer, release.SignerSha256),
                        downloadTimeout.Token);
                    using var process = Process.Start(new ProcessStartInfo(installer,
                        "/SILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE=1")
                    {
                        UseShellExecute = false
                    }) ?? throw new IOException("The update installer could not start.");
                }
                // Clearing this keeps the finally block from deleting the installer the new
                // process is running.
                download = null;
                SetStatus("Installing update…");
                // The app quits so the installer can replace its files.
                App.Quit();
            }
        }
        catch (OperationCanceledException)
        {
            // Covers both the time limits and Stop; no dialog is shown here, even for interactive
            // checks.
            SetStatus("The update check was cancelled or timed out. Try again later.");
        }
        catch (Exception ex)
        {
            Log.Error("Update failed", ex);
            SetStatus("The update could not be verified or installed. Your current version is unchanged.");
            if (interactive) Show(owner, Status, MessageBoxButton.OK);
        }
        finally
        {
            if (download != null)
            {
                // Cleanup errors are swallowed so they can't hide the original outcome.
                try { Directory.Delete(download, recursive: true); }
                catch { }
            }
            Gate.Release();
        }
    }

    /// <summary>
    /// With no owner window the box is shown unowned.
    /// </summary>
    private static MessageBoxResult Show(Window? owner, string text, MessageBoxButton buttons)
        => owner is null ? MessageBox.Show(text, Product.Name, buttons, MessageBoxImage.Information)
                         : MessageBox.Show(owner, text, Product.Name, buttons, MessageBoxImage.Information);

    private static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage response, int max,
        CancellationToken token)
    {
        long? length = response.Content.Headers.ContentLength;
        // A declared Content-Length over the limit is rejected before any bytes are read. A null
        // length passes this check, and the loop below counts the actual bytes.
        if (length > max) throw new InvalidDataException("The update feed is too large.");
        await using var input = await response.Content.ReadAsStreamAsync(token);
        using var ms = new MemoryStream();
        var buffer = new byte[8192]; int r;
        while ((r = await input.ReadAsync(buffer, token)) > 0)
        {
            // Checked before writing, so a 131072-byte limit accepts exactly 131072 bytes and
            // throws on the chunk that would exceed it.
            if (ms.Length + r > max) throw new InvalidDataException("The update feed is too large.");
            ms.Write(buffer, 0, r);
        }
        return ms.ToArray();
    }
}
