using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Harbor.Models;
using Harbor.Native;
using Harbor.Services;
using Harbor.Views;

namespace Harbor;

public partial class App : Application
{
    /// <summary>
    /// Counts recent UI exceptions by tick time; Record returns true when they come close enough
    /// together to stop the session.
    /// </summary>
    private readonly FaultBurst _uiFaults = new();
    private bool _stoppingAfterFault;
    public static bool DevMode { get; private set; }
    public static string? DevOpen { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Settings = SettingsService.Load();
        // The single-instance mutex ensures Harbor is only ever run once.
        _isPrimary = true;
        DevMode = HasArg(e, "--dev");

        // Keep exceptions from crashing the shell, but stop the session after
        // repeated failures. Continuing in a partly broken state is worse than
        // a clear, recoverable stop.
        DispatcherUnhandledException += (_, a) =>
        {
            Log.Error("Unhandled UI exception (recovered)", a.Exception);
            a.Handled = true;
            // The flag keeps a second fault, raised while shutdown is already under way, from
            // calling Shutdown again.
            if (!_stoppingAfterFault && _uiFaults.Record(Environment.TickCount64))
            {
                _stoppingAfterFault = true;
                Log.Error("Repeated UI failure; stopping without relaunch. Try --safe-mode and collect harbor.log.", null);
                Shutdown(1);
            }
        };
        AppDomain.CurrentDomain.UnhandledException +=
            (_, a) => { Log.Error("Fatal unhandled exception", a.ExceptionObject as Exception); EmergencyCleanup(); };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            Log.Error("Background task failed", a.Exception);
            a.SetObserved();
        };

        if (!Program.NoShell)
            StartupService.Apply(Settings.StartWithWindows);

        StartWatchdog();
        // The argument after --uninstall-watchdog is the path handed to the outside watchdog; a
        // flag with nothing after it is ignored.
        var watchedParent = Array.FindIndex(e.Args, a => a.Equals("--uninstall-watchdog", StringComparison.OrdinalIgnoreCase));
        // A packaged install always watches the parent of its local app-data folder, whatever the
        // command line says.
        if (Services.LicenseService.IsPackaged)
            Services.OutsideWatchdog.Start(System.IO.Path.GetDirectoryName(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path)!);
        else if (watchedParent >= 0 && watchedParent + 1 < e.Args.Length)
            Services.OutsideWatchdog.Start(e.Args[watchedParent + 1]);
        ListenForQuit();
        ListenForShowSettings();
        WatchSession();
        StartFreezeGuard();

        var window = new DockWindow();
        MainWindow = window;
        window.Show();

        // Not awaited, so a slow license check never delays showing the dock.
        _ = CheckLicenseAsync();
        if (!Program.NoShell) UpdateService.Start();
    }

    private static async Task CheckLicenseAsync()
    {
        LicenseService.Changed += OnLicenseChanged;
        var info = await LicenseService.RefreshAsync();
        Log.Info($"License: {info.Kind}{(info.Kind == LicenseKind.Trial ? $", {info.TrialDaysLeft} days left" : "")}");
        ShowTrialEndOnce();

        // The weekly nudge only comes after the trial-end notice was shown, and at least seven
        // days after the last nudge; a missing LastProNudge counts as due.
        if (LicenseService.Current.Kind == LicenseKind.Basic && Settings.TrialEndShown &&
            (Settings.LastProNudge is not { } last || DateTime.UtcNow - last > TimeSpan.FromDays(7)))
            Later(TimeSpan.FromMinutes(20), () =>
            {
                // The check repeats inside the timer because the license can change during the
                // 20-minute wait.
                if (LicenseService.Current.Kind != LicenseKind.Basic) return;       // upgraded meanwhile
                Settings.LastProNudge = DateTime.UtcNow;
                SettingsService.Save(Settings);
                UpsellWindow.Show("Make Harbor yours",
                    "Bring back the icon sets, scenes, menu bar and gem buttons you tried. One payment, and every future set is included.");
            });

        if (LicenseService.IsStoreSigned && !Settings.ReviewAsked &&
            DateTime.UtcNow - LicenseService.FirstRun > TimeSpan.FromDays(7))
            Later(TimeSpan.FromMinutes(30), () =>
            {
                // The flag is saved before the request, so the review prompt is asked at most once
                // even if the request fails.
                Settings.ReviewAsked = true;
                SettingsService.Save(Settings);
                if (Current.MainWindow is { } w)
                    LicenseService.RequestReviewAsync(new System.Windows.Interop.WindowInteropHelper(w).Handle);
            });
    }

    /// <summary>Logon/logoff, lock/unlock and power events reshape the desktop it stands on.
    /// Explorer repaints its tray and wallpaper on unlock well after logon. Refresh our own
    /// windows then, or the dock sits where their paint was - behind the new wallpaper - until
    /// a display change happens to nudge us.</summary>
    private void WatchSession()
    {
        // The second monitor often is not up yet when logon comes, so the bar would stop at the
        // big screen.
        void RefreshScreens()
        {
            if (MainWindow is DockWindow d) d.RecoverAfterUnlock();
        }

        SystemEvents.SessionSwitch += (_, e) =>
        {
            Log.Info($"Session: {e.Reason}");

            // Lock and console disconnect mark the session as locked for the freeze guard; unlock
            // and connect clear it and stamp the time.
            if (e.Reason is SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.SessionLock)
                _locked = true;
            else if (e.Reason is SessionSwitchReason.ConsoleConnect or SessionSwitchReason.SessionUnlock)
            {
                _locked = false;
                // _unlockedAt is read from the freeze guard thread, so it is written atomically.
                Interlocked.Exchange(ref _unlockedAt, Environment.TickCount64);
            }
            if (e.Reason is SessionSwitchReason.ConsoleConnect or SessionSwitchReason.SessionUnlock)
                // Session events race the desktop; repeat once it has settled.
                Later(TimeSpan.FromSeconds(1.5), RefreshScreens);
        };
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode != PowerModes.Resume) return;
            Log.Info("Session: resumed");
            // Explorer rebuilds the taskbar again a few seconds after waking.
            Later(TimeSpan.FromSeconds(3), RefreshScreens);
        };
    }

    // Started once, at process scope - not per dock.
    // Taskbar windows can go several seconds without repainting or pumping while the
    // desktop animates them; Unlock and theme change pause them outright. A timeout that
    // fires then is not Harbor frozen, it is the thing being measured waiting for someone
    // else, so it must not end the session.
    private static long _unlockedAt = -60000;
    /// <summary>
    /// The starting value of -60000 puts the last unlock a minute in the past, so the 30-second
    /// unlock grace is not in force at startup.
    /// </summary>
    private static volatile bool _locked;          // someone is on the lock screen

    /// <summary>Watches whether Harbor's own dispatcher still answers, and ends the process
    /// when it stays silent.</summary>
    private void StartFreezeGuard()
    {
        // The UI thread's most recent proof of life is the timestamp of its last answer.
        var dispatcher = Dispatcher;
        var testFlag = System.IO.Path.Combine(SettingsService.DataDirectory, "test-freeze.flag");
        if (File.Exists(testFlag))
        {
            // Test hook: knock the dispatcher out shortly after startup, once. The flag is
            // consumed so the next start does not repeat the performance. This is
            // how the health check is exercised against a real hang without timing it by hand.
            File.Delete(testFlag);
            // Sleeping on the UI thread for 40 s is longer than the 15 s silence limit, so the
            // guard is expected to end the process.
            Later(TimeSpan.FromSeconds(10), () => Thread.Sleep(40000));
        }

        new Thread(() =>
        {
            var answered = Environment.TickCount64;
            while (true)
            {
                // Every 3 s the UI thread is asked to stamp its answer time; silence is measured
                // against the last stamp.
                Thread.Sleep(3000);
                // BeginInvoke never blocks this thread, so it keeps watching even while the UI thread is
                // wedged inside a single synchronous call, which is exactly what a blocking Invoke could not.
                dispatcher.BeginInvoke(DispatcherPriority.Send,
                    (Func<long>)(() => Interlocked.Exchange(ref answered, Environment.TickCount64)));
                // The answer from this round has usually not arrived yet, so silence is up to
                // about 3 s even on a healthy UI thread.
                var silent = Environment.TickCount64 - Interlocked.Read(ref answered);
                // Below 15 s of silence counts as healthy.
                if (silent < 15000) continue;
                // Inside 30 s after an unlock, or while locked, the clock is reset so the slack is
                // not carried into the next round.
                if (_locked || Environment.TickCount64 - Interlocked.Read(ref _unlockedAt) < 30000)
                {
                    // Lock and unlock make explorer rebuild the tray and its taskbar windows;
                    // they cannot pump while that happens, and that is not a freeze.
                    Interlocked.Exchange(ref answered, Environment.TickCount64);
                    continue;
                }
                // Slack that never ends is this PC, and restarting cannot fix it.
                if (silent > 120_000)
                {
                    Interlocked.Exchange(ref answered, Environment.TickCount64);
                    continue;
                }
                // This thread is not the UI thread; it must not touch the dock's visuals.
                Log.Error($"Harbor stopped responding for {silent / 1000} s; stopping without relaunch. Try --safe-mode.", null);
                // FailFast skips finally blocks and exit handlers, so the taskbar is left to the
                // watchdog process to restore.
                Environment.FailFast("Harbor froze; stopped by its freeze guard");
            }
        }) { IsBackground = true, Name = "Harbor freeze guard" }.Start();
    }

    /// <summary>Start and stop this from an Application event handler so it runs on the UI thread.</summary>
    private static void Later(TimeSpan delay, Action action)
    {
        // A DispatcherTimer ticks on the dispatcher it was created on, which is why callers must
        // be on the UI thread.
        var timer = new DispatcherTimer { Interval = delay };
        // The timer is stopped first so the action runs once only.
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
    }

    private static void OnLicenseChanged()
    {
        Log.Info($"License changed: {LicenseService.Current.Kind}");
        if (Current.MainWindow is DockWindow d) d.ApplySettings();  // also refreshes Pro styles
        if (!Program.NoShell) SceneService.Tick(Settings, force: true);
        ShowTrialEndOnce();
    }

    /// <summary>The dock keeps working; the set is put away once and explained.</summary>
    private static void ShowTrialEndOnce()
    {
        // Shown once per install: TrialEndShown is saved, and LastProNudge is set so the weekly
        // nudge waits seven days after it.
        if (LicenseService.Current.Kind != LicenseKind.Basic || Settings.TrialEndShown) return;
        Settings.TrialEndShown = true;
        Settings.LastProNudge = DateTime.UtcNow;
        SettingsService.Save(Settings);
        UpsellWindow.Show("Your Pro trial has ended",
            "Harbor keeps working as Harbor Basic: your dock, apps and search stay. Unlock Pro to bring back your icon set, scene, menu bar and window buttons.");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Update and outside watchdog are stopped before Cleanup restores the taskbar.
        UpdateService.Stop();
        OutsideWatchdog.Stop();
        Cleanup();
        base.OnExit(e);
    }

    public static void Quit() => Current.Shutdown();

    public static DockSettings Settings { get; private set; } = new();
    public static TaskbarService Taskbar { get; } = new();

    // Only the primary process owns the desktop. A blocked second launch never
    // sees OnStartup, so it must not restore the taskbar or stop the primary dock.
    private static bool _isPrimary;

    private static void Cleanup()
    {
        if (!_isPrimary) return;

        try
        {
            var app = Current;
            // ReleaseShell touches the window, so it is only called on the UI thread; from another
            // thread the taskbar restore below still runs.
            if (app is not null && app.Dispatcher.CheckAccess())
                (app.MainWindow as DockWindow)?.ReleaseShell();
        }
        catch (Exception ex) { Log.Error("Dock cleanup failed", ex); }

        // Ends the early-hide phase before restore, so that loop no longer hides the windows
        // Restore shows.
        Program.EndEarlyTaskbarHide();
        // This check is deliberately not conditional on the dock window still existing. Exit cleanup can
        // run after the window has already been released and MainWindow is null; gating restore on that
        // would leave the taskbar hidden. Taskbar.IsHidden is this path's own proof
        // that *we* hid something and must put it back, independent of whether the window survived.
        if (Taskbar.IsHidden || Settings.TaskbarHidden || Settings.OriginalTaskbarState.HasValue)
            Taskbar.Restore(Settings);
    }

    /// <summary>
    /// Called from the AppDomain fatal-exception handler; any exception from Cleanup there is
    /// swallowed.
    /// </summary>
    private static void EmergencyCleanup()
    {
        // The app is ending; the process may already be tearing down.
        try { Cleanup(); } catch { }
    }

    /// <summary>Watchdog process started by Harbor itself. If the dock ends before its
    /// taskbar has been restored, the watchdog restores it.</summary>
    private static bool _watchdogStarted;

    internal static void StartWatchdog()
    {
        // Both Program's early hide and OnStartup call this; the flag keeps it to one watchdog
        // process.
        if (_watchdogStarted) return;
        _watchdogStarted = true;
        try
        {
            // The watchdog is this same executable, passed the current process id to wait on.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Environment.ProcessPath!, $"--watchdog {Environment.ProcessId}")
            { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception ex) { Log.Error("Could not start the taskbar watchdog", ex); }
    }

    /// <summary>Another instance can ask it to quit over a named event.</summary>
    private void ListenForQuit()
    {
        // The handle Program created is reused; a new one is opened by name only when Program did
        // not create it.
        ThreadPool.RegisterWaitForSingleObject(Program.QuitEvent ?? new EventWaitHandle(false, EventResetMode.AutoReset,
            Program.QuitEventName), (_, _) => Dispatcher.BeginInvoke(Quit), null, -1, executeOnlyOnce: true);
    }

    /// <summary>A second Harbor launch while the primary is running asks it to show its settings.</summary>
    private void ListenForShowSettings()
    {
        // executeOnlyOnce is false so every later launch can open the settings again.
        ThreadPool.RegisterWaitForSingleObject(
            new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowSettingsEventName),
            (_, _) => Dispatcher.BeginInvoke(() => (MainWindow as DockWindow)?.OpenSettings()),
            null, -1, executeOnlyOnce: false);
    }

    private static bool HasArg(StartupEventArgs e, string arg)
        => e.Args.Any(a => string.Equals(a, arg, StringComparison.OrdinalIgnoreCase));

}
