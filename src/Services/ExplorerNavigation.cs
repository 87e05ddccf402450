/*
 * Moves an open Explorer window to a location by finding, among the Shell.Application windows, the
 * one whose HWND matches and calling Navigate2 on it. Places lists labelled shell targets to pass
 * as that location. If no window matches or the COM calls fail, it starts explorer.exe on the
 * location instead.
 */
namespace Harbor.Services;

/// <summary>Navigates an Explorer window to a folder, by its path or by a shell place's
/// parsing name.</summary>
public static class ExplorerNavigation
{
    public static readonly (string Label, string Target)[] Places =
    [
        ("Home", "shell:::{679f85cb-0220-4080-b29b-5540cc05aab6}"),
        ("Desktop", "shell:Desktop"),
        ("Documents", "shell:Personal"),
        ("Downloads", "shell:Downloads"),
        ("Pictures", "shell:My Pictures"),
        ("This PC", "shell:MyComputerFolder"),
        ("Recycle Bin", "shell:RecycleBinFolder"),
    ];

    public static void Go(nint explorerWindow, string location)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is not null)
            {
                dynamic shell = Activator.CreateInstance(shellType)!;
                foreach (dynamic w in shell.Windows())
                {
                    if (w is null) continue;
                    // Only the window with this handle is navigated; returning skips the fallback.
                    if (new nint((long)w.HWND) != explorerWindow) continue;
                    w.Navigate2(location);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error($"Could not navigate Explorer to {location}", ex);
        }

        // Reached when the ProgID is missing, no window matched, or COM threw.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", location)
        {
            UseShellExecute = true,
        });
    }
}
