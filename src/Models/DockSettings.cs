using System.Text.Json.Serialization;
using Harbor.Services;

namespace Harbor.Models;

public enum DockTheme { Auto, Light, Dark }

/// <summary>An app, file, folder or shortcut kept in the dock.</summary>
public sealed class PinnedApp
{
    public string Name { get; set; } = "";
    /// <summary>An exe, a .lnk, a folder, or a shell:AppsFolder\ item.</summary>
    public string Path { get; set; } = "";
}

/// <summary>Everything the user can choose, saved as settings.json in the data directory.</summary>
public sealed class DockSettings
{
    public double IconSize { get; set; } = 48;
    public double Magnification { get; set; } = 1.8;
    public DockTheme Theme { get; set; } = DockTheme.Auto;
    public string IconTheme { get; set; } = IconThemes.Default;
    public bool ShowLabels { get; set; }
    public bool ShowRecentApps { get; set; } = true;
    public bool BlendAppIcons { get; set; }
    public bool SceneWallpaper { get; set; }
    public bool GemWindowButtons { get; set; } = true;
    public bool MenuBarGems { get; set; } = true;
    public bool ShowMenuBar { get; set; } = true;
    public bool MenuBarNowPlaying { get; set; } = true;
    public bool MenuBarKeyboard { get; set; } = true;
    public bool SearchHotkey { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public bool HideWindowsTaskbar { get; set; } = true;
    public bool HideWhenCovered { get; set; } = true;
    public bool AutoHideDock { get; set; }
    public bool ReserveScreenSpace { get; set; }
    public bool AutomaticUpdates { get; set; } = true;
    public string UpdateChannel { get; set; } = "stable";
    /// <summary>The monitor's device name; null follows the primary display.</summary>
    public string? Display { get; set; }
    public List<PinnedApp> PinnedApps { get; set; } = new();

    /// <summary>
    /// Set before the taskbar is hidden and cleared once it is back, so a watchdog or the next start
    /// knows there is something to restore.
    /// </summary>
    public bool TaskbarHidden { get; set; }
    /// <summary>The taskbar's own auto-hide state (ABM_GETSTATE) from before Harbor changed it.</summary>
    public int? OriginalTaskbarState { get; set; }

    /// <summary>The user's own wallpaper, recorded before a scene replaced it; null while no scene is up.</summary>
    public string? UserWallpaper { get; set; }
    /// <summary>A copy of the user's own lock-screen picture, taken before a scene replaced it.</summary>
    public string? UserLockScreen { get; set; }

    public bool TrialEndShown { get; set; }
    public DateTime? LastProNudge { get; set; }
    public bool ReviewAsked { get; set; }

    /// <summary>The icon sets Harbor Basic keeps.</summary>
    public static readonly string[] FreeIconThemes = [IconThemes.Default];

    /// <summary>
    /// The set in force: the chosen one while Pro or free, otherwise the default. The choice itself is
    /// kept, so the set comes back when Pro does.
    /// </summary>
    [JsonIgnore]
    public string ActiveIconTheme =>
        LicenseService.Current.IsPro || FreeIconThemes.Contains(IconTheme, StringComparer.OrdinalIgnoreCase)
            ? IconTheme
            : IconThemes.Default;
}
