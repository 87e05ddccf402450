using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Harbor.Models;
using Windows.Storage;
using Windows.System.UserProfile;

namespace Harbor.Services;

/// <summary>
/// Scenes: an icon set's pictures on the desktop and the lock screen, changing with the time of day.
/// The user's own wallpaper and lock screen are recorded before the first picture goes up and put
/// back when the scene comes down. Nothing here needs WPF, so the uninstall can restore as well.
/// </summary>
public static class SceneService
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, string value, uint winIni);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, StringBuilder value, uint winIni);

    const uint SPI_GETDESKWALLPAPER = 0x0073;
    const uint SPI_SETDESKWALLPAPER = 0x0014;
    const uint SPIF_UPDATEINIFILE = 0x01;
    const uint SPIF_SENDCHANGE = 0x02;

    /// <summary>In the order of the day, so the nearest part is one step either way.</summary>
    private static readonly string[] Parts = ["dawn", "day", "dusk", "night"];

    /// <summary>
    /// One change at a time: a tick from the settings window and one from the dock's timer would
    /// otherwise both record the "user's" wallpaper, the second time the scene's own picture.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>The part of day on screen; null until a scene picture has gone up in this process.</summary>
    private static string? _shown;

    /// <summary>
    /// The set's scene folder, or null when it has none. Found along the icon chain, so a set based
    /// on another uses that set's scene until it has its own.
    /// </summary>
    public static string? SceneFolder(string iconSet) =>
        IconThemes.Chain(iconSet).Select(dir => Path.Combine(dir, "scene")).FirstOrDefault(Directory.Exists);

    /// <summary>
    /// Puts up the picture for now, or takes the scene down when it no longer applies. Without
    /// <paramref name="force"/> the picture only changes when the part of day has.
    /// </summary>
    public static void Tick(DockSettings settings, bool force) => _ = TickAsync(settings, force);

    /// <summary>Puts the user's wallpaper and lock screen back and forgets the record.</summary>
    public static async Task Restore(DockSettings settings)
    {
        await Gate.WaitAsync();
        try { await RestoreCore(settings); }
        catch (Exception ex) { Log.Error("Could not restore the wallpaper", ex); }
        finally { Gate.Release(); }
    }

    private static async Task TickAsync(DockSettings settings, bool force)
    {
        await Gate.WaitAsync();
        try
        {
            string? folder = settings.SceneWallpaper && LicenseService.Current.IsPro
                ? SceneFolder(settings.ActiveIconTheme) : null;
            int part = PartOfDay(DateTime.Now.Hour);
            string? picture = folder == null ? null : Picture(folder, part);
            if (picture == null)
            {
                if (settings.UserWallpaper != null || settings.UserLockScreen != null) await RestoreCore(settings);
                return;
            }
            if (!force && _shown == Parts[part]) return;

            // Recorded once per scene: later parts of the day must not record the scene itself.
            if (settings.UserWallpaper == null)
            {
                settings.UserWallpaper = CurrentWallpaper();
                settings.UserLockScreen = await SaveLockScreen();
                SettingsService.Save(settings);
            }

            // A copy outside the install folder, which the lock screen may not be able to read and
            // an update replaces; the uninstall deletes this folder.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures), "Harbor");
            Directory.CreateDirectory(dir);
            string copy = Path.Combine(dir, Path.GetFileName(picture));
            File.Copy(picture, copy, true);
            SetWallpaper(copy);
            // The part is shown once the wallpaper is: a lock screen that can't be set (one managed
            // by policy) must not have every tick set the wallpaper again.
            _shown = Parts[part];
            // Without a saved copy of the user's lock screen it could not come back, so it is left alone.
            try { if (settings.UserLockScreen != null) await SetLockScreen(copy); }
            catch (Exception ex) { Log.Error("Could not set the lock screen", ex); }
            Log.Info($"Scene: {settings.ActiveIconTheme} {_shown}");
        }
        catch (Exception ex) { Log.Error("Could not show the scene", ex); }
        finally { Gate.Release(); }
    }

    private static async Task RestoreCore(DockSettings settings)
    {
        if (settings.UserWallpaper != null) SetWallpaper(settings.UserWallpaper);
        if (settings.UserLockScreen != null && File.Exists(settings.UserLockScreen))
            await SetLockScreen(settings.UserLockScreen);
        settings.UserWallpaper = null;
        settings.UserLockScreen = null;
        SettingsService.Save(settings);
        _shown = null;
        Log.Info("Scene: wallpaper and lock screen restored");
    }

    /// <summary>
    /// Dawn 5:00–8:00, day 8:00–17:00, dusk 17:00–20:00, night 20:00–5:00, by the local clock.
    /// </summary>
    private static int PartOfDay(int hour) => hour switch
    {
        >= 5 and < 8 => 0,
        >= 8 and < 17 => 1,
        >= 17 and < 20 => 2,
        _ => 3,
    };

    /// <summary>The picture for this part, or the nearest one present; null for an empty folder.</summary>
    private static string? Picture(string folder, int part)
    {
        // The part before is tried ahead of the part after: a set with only day and night shows
        // day at dusk and night at dawn.
        foreach (int step in new[] { 0, -1, 1, 2 })
        {
            string file = Path.Combine(folder, Parts[(part + step + Parts.Length) % Parts.Length] + ".png");
            if (File.Exists(file)) return file;
        }
        return null;
    }

    /// <summary>The wallpaper's path; empty when the desktop is a plain colour.</summary>
    private static string CurrentWallpaper()
    {
        var path = new StringBuilder(260);
        if (!SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)path.Capacity, path, 0))
            throw new Win32Exception();
        return path.ToString();
    }

    private static void SetWallpaper(string path)
    {
        if (!SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE))
            throw new Win32Exception();
    }

    /// <summary>A copy of the lock-screen picture in the data directory, or null when it could not be read.</summary>
    private static async Task<string?> SaveLockScreen()
    {
        try
        {
            // Windows decodes the picture by its content, so the name need not match its format.
            string file = Path.Combine(SettingsService.DataDirectory, "lockscreen.jpg");
            using (var input = LockScreen.GetImageStream().AsStreamForRead())
            using (var output = File.Create(file))
                await input.CopyToAsync(output);
            return file;
        }
        catch (Exception ex)
        {
            Log.Error("Could not save the lock screen", ex);
            return null;
        }
    }

    private static async Task SetLockScreen(string path) =>
        await LockScreen.SetImageFileAsync(await StorageFile.GetFileFromPathAsync(path));
}
