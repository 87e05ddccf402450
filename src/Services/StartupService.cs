using Microsoft.Win32;

namespace Harbor.Services;

/// <summary>Starts Harbor when the user signs in, through the per-user Run key.</summary>
public static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Harbor";

    public static void Apply(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                RemoveAll();
                return;
            }
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // --autostart keeps a sign-in launch quiet when Harbor is already running.
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --autostart");
        }
        catch (Exception ex) { Log.Error("Could not change starting with Windows", ex); }
    }

    public static void RemoveAll()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
