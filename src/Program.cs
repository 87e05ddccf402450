using System.Diagnostics;
using System.IO;
using System.Threading;
using Harbor.Models;
using Harbor.Services;

namespace Harbor;

public static class Program
{
    public const string SingleInstanceName = "Local\\Harbor.Dock.SingleInstance";
    public const string QuitEventName = "Local\\Harbor.Dock.Quit";
    public const string ShowSettingsEventName = "Local\\Harbor.Dock.ShowSettings";

    // True once a dock window has taken over the taskbar. Until then the launcher takes it.
    internal static volatile bool DockOwnsTaskbar;
    /// <summary>Signalled to ask the running dock to quit.</summary>
    internal static EventWaitHandle? QuitEvent;
    public static bool SafeMode { get; private set; }
    public static bool SoftwareRendering { get; private set; }
    public static bool NoShell { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // A watchdog outlives its Harbor process. If Harbor ended another way
        // (crash, kill, failed shell start), it cannot tell us: restore instead.
        var watching = Array.FindIndex(args, a => a.Equals("--watchdog", StringComparison.OrdinalIgnoreCase));
        if (watching >= 0)
        {
            // A missing or unreadable pid becomes 0; GetProcessById then throws, and the watchdog
            // goes on to check right away.
            RunWatchdog(watching + 1 < args.Length && int.TryParse(args[watching + 1], out var pid) ? pid : 0);
            return 0;
        }

        // Primary recovery path for a crash that left the native desktop hidden.
        if (args.Any(a => a.Equals("--restore-taskbar", StringComparison.OrdinalIgnoreCase)))
        {
            new TaskbarService().Restore(SettingsService.Load());
            return 0;
        }

        // Update: wait for the old process to end and the single-instance mutex to
        // free, then start the new one without blocking the file replacement.
        var relaunch = Array.FindIndex(args, a => a.Equals("--relaunch", StringComparison.OrdinalIgnoreCase));
        if (relaunch >= 0)
        {
            if (relaunch + 1 < args.Length && int.TryParse(args[relaunch + 1], out var old))
                try
                {
                    // ArgumentException means the old process is already gone, which is the
                    // outcome being waited for.
                    using var oldProcess = Process.GetProcessById(old);
                    // The relaunch waits for the old process rather than force-killing it,
                    // so a stuck dock does not leave the update half-applied behind it.
                    oldProcess.WaitForExit(15000);
                }
                catch (ArgumentException) { }
            // Extra pause so the old process's single-instance mutex is free before the new one
            // starts.
            Thread.Sleep(1500);
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
            return 0;
        }

        if (args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            Uninstall();
            return 0;
        }

        if (args.Any(a => a.Equals("--quit", StringComparison.OrdinalIgnoreCase)))
        {
            SignalQuit();
            return 0;
        }

        // Only one copy of Harbor may run. A second launch (say from the Start
        // menu after the dock died) must not start a second dock —
        // it asks the running one to show its settings instead.
        using var single = new Mutex(true, SingleInstanceName, out var firstInstance);
        if (!firstInstance)
        {
            // The autostart launch finds one already running - normal, not worth showing anyone.
            if (!args.Any(a => a.Equals("--autostart", StringComparison.OrdinalIgnoreCase)) &&
                EventWaitHandle.TryOpenExisting(ShowSettingsEventName, out var ask))
                using (ask) ask.Set();
            return 0;
        }

        SafeMode = args.Any(a => a.Equals("--safe-mode", StringComparison.OrdinalIgnoreCase));
        // Safe mode turns on both no-shell and software rendering.
        NoShell = SafeMode || args.Any(a => a.Equals("--no-shell", StringComparison.OrdinalIgnoreCase));
        SoftwareRendering = SafeMode || args.Any(a => a.Equals("--software-rendering", StringComparison.OrdinalIgnoreCase));
        // Render mode is set before any WPF window is created.
        if (SoftwareRendering)
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        Log.Info($"Startup: version={typeof(Program).Assembly.GetName().Version}; pid={Environment.ProcessId}; packaged={LicenseService.IsPackaged}; safeMode={SafeMode}; noShell={NoShell}; softwareRendering={SoftwareRendering}; executable={Environment.ProcessPath}");

        // Created before the early hide so --quit can reach the process during startup.
        QuitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName);

        // The very first set of taskbar windows can be created and shown before Harbor's own process
        // is ready to react. Hide them again immediately. This is deliberately before WPF so a slow
        // application start does not become a visibly longer time with two competing taskbars.
        StartEarlyTaskbarHide();

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    private static void Uninstall()
    {
        SignalQuit();
        var gone = DateTime.UtcNow.AddSeconds(10);
        // Waits up to 10 s for the other Harbor processes to exit by themselves, then kills any
        // left.
        while (Process.GetProcessesByName("Harbor").Any(p => p.Id != Environment.ProcessId)
               && DateTime.UtcNow < gone)
            Thread.Sleep(200);
        foreach (var p in Process.GetProcessesByName("Harbor").Where(p => p.Id != Environment.ProcessId))
            try { p.Kill(); } catch { }

        var settings = SettingsService.Load();
        try { new TaskbarService().Restore(settings); }
        catch (Exception ex) { Log.Error("Uninstall: taskbar", ex); }
        try
        {
            // Waits at most 10 s on the scene restore; if it is still running, the uninstall goes
            // on.
            if (!SceneService.Restore(settings).Wait(TimeSpan.FromSeconds(10)))
                Log.Info("Uninstall: lock screen still restoring");
        }
        catch (Exception ex) { Log.Error("Uninstall: wallpaper", ex); }
        try { StartupService.RemoveAll(); }
        catch (Exception ex) { Log.Error("Uninstall: startup", ex); }
        // Our folder of picked scene images; the user's own picture is put back already.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures), "Harbor");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception ex) { Log.Error("Uninstall: scene pictures", ex); }
        Log.Info("Uninstalled: Windows restored");
    }

    /// <summary>Asks a running Harbor to quit and waits briefly for it to restore
    /// the taskbar. Nothing to signal when it is not running.</summary>
    private static void SignalQuit()
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            // The loop ends after the first signal; it waits up to 5 s only while a Harbor process
            // exists but its event is not yet open.
            if (EventWaitHandle.TryOpenExisting(QuitEventName, out var quit))
            {
                quit.Set();
                quit.Dispose();
                return;
            }
            if (!Process.GetProcessesByName("Harbor").Any(p => p.Id != Environment.ProcessId)
                || DateTime.UtcNow > deadline)
                break;
            Thread.Sleep(100);
        }
    }

    /// <summary>Shows the taskbar again, once, if the early hide hid it and the dock never took it over.</summary>
    private static int _earlyEnded;
    private static volatile bool _earlyHid;

    internal static void EndEarlyTaskbarHide()
    {
        // Runs at most once, whether called from the hide thread or from App cleanup.
        if (Interlocked.Exchange(ref _earlyEnded, 1) == 1) return;
        // Shows nothing unless this process hid the taskbar and the dock never took ownership of
        // it.
        if (!_earlyHid || DockOwnsTaskbar) return;
        try
        {
            foreach (var window in TaskbarService.TaskbarWindows())
                Native.Win32.ShowWindow(window, Native.Win32.SW_SHOW);
            Log.Info("The dock did not take over the taskbar; showing it again");
        }
        catch (Exception ex) { Log.Error("Could not show the taskbar again", ex); }
    }

    private static void StartEarlyTaskbarHide()
    {
        DockSettings settings;
        try { settings = SettingsService.Load(); }
        catch { return; }  // no settings, no early hide
        // --dev and no-shell launches never hide the taskbar early.
        if (NoShell || !settings.HideWindowsTaskbar || Environment.GetCommandLineArgs().Any(a =>
                a.Equals("--dev", StringComparison.OrdinalIgnoreCase))) return;
        // Durable first: a forced logoff or sign-out comes after this, and the next start must find this flag.
        if (!settings.TaskbarHidden)
        {
            settings.TaskbarHidden = true;
            SettingsService.Save(settings);
        }
        // The watchdog needs its own process to act once Harbor is gone.
        App.StartWatchdog();

        new System.Threading.Thread(() =>
        {
            // Until the dock takes over, or the user has clearly not logged on.
            var giveUp = DateTime.UtcNow.AddSeconds(30);
            // Re-hides the taskbar every 50 ms for up to 30 s, because explorer may create or show
            // its windows again during logon.
            while (!DockOwnsTaskbar && DateTime.UtcNow < giveUp)
            {
                try
                {
                    foreach (var window in TaskbarService.TaskbarWindows())
                        if (Native.Win32.IsWindowVisible(window))
                        {
                            Native.Win32.ShowWindow(window, Native.Win32.SW_HIDE);
                            _earlyHid = true;
                        }
                }
                catch { }
                System.Threading.Thread.Sleep(50);
            }
            // On timeout the taskbar comes back if the dock never took it.
            EndEarlyTaskbarHide();
        })
        { IsBackground = true, Name = "Harbor early taskbar hide", Priority = System.Threading.ThreadPriority.AboveNormal }.Start();
    }

    private static void RunWatchdog(int pid)
    {
        try
        {
            using var harbor = Process.GetProcessById(pid);
            // Blocks until Harbor exits, however it ends.
            harbor.WaitForExit();
        }
        catch (ArgumentException) { }

        // Another instance may already have taken over the dock.
        if (Mutex.TryOpenExisting(SingleInstanceName, out var running))
        {
            running.Dispose();
            return;
        }

        var settings = SettingsService.Load();
        // Restores only if the saved settings show the taskbar was hidden or its original state
        // was recorded.
        if (settings.TaskbarHidden || settings.OriginalTaskbarState.HasValue)
        {
            Log.Info("Harbor ended without restoring the taskbar; watchdog restoring it");
            new TaskbarService().Restore(settings);
        }
    }
}
