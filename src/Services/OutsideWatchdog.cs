using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Harbor.Services;

/// <summary>
/// Gives the desktop back to Explorer once Harbor has been uninstalled.
///
/// A helper cmd.exe is started outside Harbor's job object, using
/// PROC_THREAD_ATTRIBUTE_DESKTOP_APP_POLICY with DESKTOP_APP_BREAKAWAY_ENABLE_PROCESS_TREE,
/// without showing a window. It waits for this process to exit; if the package
/// data folder is gone by then, it restarts explorer.exe. Then it exits.
/// </summary>
public static class OutsideWatchdog
{
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public nint lpAttributeList;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nint size, nint previous, nint returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(nint list);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(
        string? application, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandles, uint flags, nint environment, string? currentDirectory,
        ref STARTUPINFOEX startupInfo, out PROCESS_INFORMATION processInfo);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    /// <summary>
    /// These attribute, policy and creation-flag values feed CreateProcess below; the attribute and
    /// the policy must be used as a pair.
    /// </summary>
    const int PROC_THREAD_ATTRIBUTE_DESKTOP_APP_POLICY = 0x00020012;
    const uint DESKTOP_APP_BREAKAWAY_ENABLE_PROCESS_TREE = 0x1;
    const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    const uint CREATE_NO_WINDOW = 0x08000000;

    /// <summary>
    /// Zero means no watchdog process is held.
    /// </summary>
    private static nint _process;

    /// <summary>
    /// Starts the watchdog, which restarts Explorer once this process has exited
    /// and <paramref name="packageDataFolder"/> no longer exists.
    /// </summary>
    public static void Start(string packageDataFolder)
    {
        int us = Environment.ProcessId;

        // About ten seconds between checks.
        string wait = "ping -n 11 127.0.0.1 >nul";

        // Once we are gone: if the package data folder went with us, restart
        // Explorer. Either way, the watchdog ends here.
        string rescue =
            "(if not exist \"" + packageDataFolder + "\\\" (taskkill /f /im explorer.exe >nul 2>&1 & start \"\" explorer.exe)) & exit";

        // for /l with a step of 0 loops forever; the only way out is the exit inside rescue, once
        // tasklist no longer finds this PID.
        string script =
            // Loop for as long as this process is alive.
            $"for /l %i in (0,0,1) do @(tasklist /fi \"PID eq {us}\" /nh 2>nul | find \"{us}\" >nul && {wait} || ({rescue}))";

        string cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        // Start failing is logged, not thrown; the dock keeps running without a watchdog.
        try { StartBrokenAway($"\"{cmd}\" /d /q /c \"{script}\""); }
        catch (Exception ex) { Log.Error("Could not start the uninstall watchdog", ex); }
    }

    /// <summary>Ends the watchdog process, if one was started.</summary>
    public static void Stop()
    {
        // Safe to call twice or before Start, because the handle is zeroed once closed.
        if (_process == 0) return;
        TerminateProcess(_process, 0);
        CloseHandle(_process);
        _process = 0;
    }

    private static void StartBrokenAway(string commandLine)
    {
        nint size = 0;
        // This first call only reports the required buffer size in size, and it is expected to
        // fail, so its result is ignored.
        InitializeProcThreadAttributeList(0, 1, 0, ref size);

        nint list = Marshal.AllocHGlobal(size);
        // The policy is a 4-byte value and must stay allocated until CreateProcess has run.
        nint policy = Marshal.AllocHGlobal(4);

        try
        {
            if (!InitializeProcThreadAttributeList(list, 1, 0, ref size))
                throw new Win32Exception();

            Marshal.WriteInt32(policy, (int)DESKTOP_APP_BREAKAWAY_ENABLE_PROCESS_TREE);

            if (!UpdateProcThreadAttribute(list, 0, PROC_THREAD_ATTRIBUTE_DESKTOP_APP_POLICY, policy, 4, 0, 0))
                throw new Win32Exception();

            // cb must be the size of the extended struct, so that together with
            // EXTENDED_STARTUPINFO_PRESENT the attribute list is read.
            var startup = new STARTUPINFOEX
            {
                StartupInfo = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFOEX>() },
                lpAttributeList = list,
            };

            // System32 so this does not hold C:\Program Files\HarborDock\ open,
            // which would keep a side-by-side update from replacing the files.
            var command = new StringBuilder(commandLine);
            // commandLine goes in a StringBuilder because CreateProcess may write into the buffer
            // it is given.
            if (!CreateProcess(null, command, 0, 0, false,
                EXTENDED_STARTUPINFO_PRESENT | CREATE_NO_WINDOW, 0,
                Environment.SystemDirectory, ref startup, out var info))
                throw new Win32Exception();

            // The thread handle is not needed, and closing it leaves the process running.
            CloseHandle(info.hThread);
            // Kept so Stop() can take it back down. It is already outside the job by now.
            _process = info.hProcess;
        }
        finally
        {
            // Runs even on failure. The list is deleted before its memory is freed.
            DeleteProcThreadAttributeList(list);
            Marshal.FreeHGlobal(list);
            Marshal.FreeHGlobal(policy);
        }
    }
}
