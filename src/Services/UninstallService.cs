using System.Diagnostics;
using System.Windows;

namespace Harbor.Services;

/// <summary>Hands Harbor to whatever removes it: Windows for a Store package, the installer's
/// own uninstaller for a direct install.</summary>
public static class UninstallService
{
    public static void Start()
    {
        if (MessageBox.Show("Uninstall Harbor? The Windows taskbar comes back and Harbor quits.", "Harbor",
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        try
        {
            if (LicenseService.IsPackaged)
                Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
            else
            {
                var uninstaller = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "unins000.exe");
                // The uninstaller goes through the shell so it can ask for elevation; without one,
                // Harbor's own --uninstall quits this process and gives Windows back.
                Process.Start(File.Exists(uninstaller)
                    ? new ProcessStartInfo(uninstaller) { UseShellExecute = true }
                    : new ProcessStartInfo(Environment.ProcessPath!, "--uninstall") { UseShellExecute = false });
            }
        }
        catch (Exception ex)
        {
            // Declining the elevation prompt lands here too; Harbor keeps running.
            Log.Error("Could not start the uninstall", ex);
            return;
        }
        App.Quit();
    }
}
