using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Harbor.Services;

/// <summary>The power and system commands of the menu bar's main menu.</summary>
public static class SystemActions
{
    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ExitWindowsEx(uint flags, uint reason);

    private const uint EWX_LOGOFF = 0;

    public static void AboutThisPc() => Open("ms-settings:about");
    public static void Settings() => Open("ms-settings:");
    public static void TaskManager() => Open("taskmgr.exe");

    public static void Sleep()
    {
        if (!SetSuspendState(false, false, false)) Log.Error("Sleep failed", new Win32Exception());
    }

    // shutdown.exe enables the shutdown privilege itself, which ExitWindowsEx would leave to
    // Harbor. Without /f, open apps are asked to close.
    public static void Restart() => Run("shutdown.exe", "/r /t 0");
    public static void ShutDown() => Run("shutdown.exe", "/s /t 0");

    public static void Lock()
    {
        if (!LockWorkStation()) Log.Error("Lock failed", new Win32Exception());
    }

    public static void SignOut()
    {
        if (!ExitWindowsEx(EWX_LOGOFF, 0)) Log.Error("Sign out failed", new Win32Exception());
    }

    /// <summary>Opens a program, settings page, file or shell: path the way Run would.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error($"Could not open {target}", ex); }
    }

    private static void Run(string program, string arguments)
    {
        try { Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, CreateNoWindow = true }); }
        catch (Exception ex) { Log.Error($"Could not run {program} {arguments}", ex); }
    }
}
