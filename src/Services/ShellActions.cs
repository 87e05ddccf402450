using System.Diagnostics;
using Harbor.Models;

namespace Harbor.Services;

/// <summary>Starts pins and search results through the shell, the way Explorer would open them.</summary>
public static class ShellActions
{
    /// <summary>Opens a pin's Path: an exe, a shortcut, a folder or a shell:AppsFolder\… item.</summary>
    public static void Launch(PinnedApp app)
    {
        try
        {
            // A program started from Explorer runs in its own folder, and some look for their files
            // there; a shortcut brings its own.
            Process.Start(new ProcessStartInfo(app.Path)
            {
                UseShellExecute = true,
                WorkingDirectory = app.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(app.Path) : "",
            });
        }
        catch (Exception ex) { Log.Error($"Could not launch {app.Name} ({app.Path})", ex); }
    }

    /// <summary>Starts Explorer with these arguments, e.g. "\"C:\\My Folder\"" or "/select,…".</summary>
    public static void Open(string arguments)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error($"Could not open Explorer with {arguments}", ex); }
    }

    /// <summary>An Explorer window on the item's folder with the item selected.</summary>
    public static void ShowInExplorer(string path) => Open($"/select,\"{path}\"");

    /// <summary>A pin for a file the user chose, named as Explorer would show it: an exe by its
    /// file description ("Notepad" rather than "notepad"), anything else by its name.</summary>
    public static PinnedApp CreatePin(string file)
    {
        var description = file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? FileVersionInfo.GetVersionInfo(file).FileDescription
            : null;
        var name = string.IsNullOrWhiteSpace(description)
            ? Directory.Exists(file) ? Path.GetFileName(file) : Path.GetFileNameWithoutExtension(file)
            : description.Trim();
        return new PinnedApp { Name = name, Path = file };
    }
}
