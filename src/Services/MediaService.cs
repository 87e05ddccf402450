using System.Threading.Tasks;
using Windows.Media.Control;

namespace Harbor.Services;

/// <summary>What is playing now, as reported by Windows media controls.</summary>
public sealed record NowPlaying(
    string Title,
    string Artist,
    bool Playing,
    string SourceApp,
    bool CanPrevious,
    bool CanNext);

/// <summary>
/// Now Playing for the dock: whatever any media app is playing (Spotify, YouTube
/// in a browser, Apple Music), read over the Windows System Media Transport
/// Controls, with real play, pause, next and previous.
/// </summary>
public static class MediaService
{
    private static GlobalSystemMediaTransportControlsSessionManager? _manager;
    private static GlobalSystemMediaTransportControlsSession? _session;
    private static int _reads;

    /// <summary>The track right now, or <c>null</c> when nothing is playing.</summary>
    public static NowPlaying? Current { get; private set; }

    /// <summary>Raised whenever the track or its state changes.</summary>
    public static event Action<NowPlaying?>? Changed;

    public static async Task StartAsync()
    {
        // A second call returns at once, so the session handlers are only ever subscribed once.
        if (_manager is not null) return;
        try
        {
            _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            // The handler catches for itself because an exception thrown from a WinRT event
            // callback would not reach the catch around this block.
            _manager.CurrentSessionChanged += (m, _) =>
            {
                try { Attach(m.GetCurrentSession()); }
                catch (Exception ex) { Log.Error("Could not read the current media session", ex); }
            };
            // The current session is read after subscribing, so a change between the two steps is
            // still seen.
            Attach(_manager.GetCurrentSession());
        }
        catch (Exception ex)
        {
            Log.Error("Media controls unavailable", ex);
        }
    }

    private static void Attach(GlobalSystemMediaTransportControlsSession? session)
    {
        try { AttachCore(session); }
        catch (Exception ex) { Log.Error("Could not follow the media session", ex); }
    }

    /// <summary>
    /// Handlers come off the old session before the new one is stored, so no session is left
    /// publishing into the dock.
    /// </summary>
    private static void AttachCore(GlobalSystemMediaTransportControlsSession? session)
    {
        if (_session is not null)
        {
            try
            {
                _session.MediaPropertiesChanged -= OnChanged;
                _session.PlaybackInfoChanged -= OnChanged;
            }
            catch (Exception) { /* session already gone */ }
        }

        // A null session is stored too, so Current becomes null when no app owns a session.
        _session = session;

        if (_session is not null)
        {
            _session.MediaPropertiesChanged += OnChanged;
            _session.PlaybackInfoChanged += OnChanged;
        }

        // Runs without being awaited; every exception is caught inside PublishAsync.
        _ = PublishAsync();
    }

    private static void OnChanged(GlobalSystemMediaTransportControlsSession sender, object args) => _ = PublishAsync();

    private static async Task PublishAsync()
    {
        // The session is copied first, so a switch during the await reads one session throughout.
        var s = _session;
        int read = Interlocked.Increment(ref _reads);
        NowPlaying? now = null;

        if (s is not null)
        {
            try
            {
                var props = await s.TryGetMediaPropertiesAsync();
                var info = s.GetPlaybackInfo();

                // Only a real title counts.
                if (!string.IsNullOrWhiteSpace(props?.Title))
                {
                    // The title is required to be non-blank, while a missing artist becomes an
                    // empty string.
                    now = new NowPlaying(
                        Title: props.Title.Trim(),
                        Artist: props.Artist?.Trim() ?? "",
                        Playing: info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
                        SourceApp: s.SourceAppUserModelId,
                        CanPrevious: info.Controls.IsPreviousEnabled,
                        CanNext: info.Controls.IsNextEnabled);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not read media properties", ex);
            }
        }

        // An older read that finishes after a newer one is dropped, so it cannot bring back a stale
        // track. Current is set and listeners are told even when reading failed, so the dock falls
        // back to showing nothing.
        if (read != Volatile.Read(ref _reads)) return;
        Current = now;
        try { Changed?.Invoke(now); }
        catch (Exception ex) { Log.Error("Now Playing listener failed", ex); }
    }

    /// <summary>
    /// async void, because these are fire-and-forget UI commands; Try catches everything, so
    /// nothing escapes to the dispatcher.
    /// </summary>
    public static async void PlayPause() => await Try(s => s.TryTogglePlayPauseAsync().AsTask());
    public static async void Next() => await Try(s => s.TrySkipNextAsync().AsTask());
    public static async void Previous() => await Try(s => s.TrySkipPreviousAsync().AsTask());

    private static async Task Try(Func<GlobalSystemMediaTransportControlsSession, Task<bool>> action)
    {
        // With no session, the command is dropped quietly.
        if (_session is null) return;
        try { await action(_session); }
        catch (Exception ex) { Log.Error("Media command failed", ex); }
    }
}
