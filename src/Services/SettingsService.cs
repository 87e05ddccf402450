using System.Text.Json;
using Harbor.Models;

namespace Harbor.Services;

/// <summary>Loads and saves settings.json in Harbor's data directory.</summary>
public static class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>%LOCALAPPDATA%\Harbor, created on first use.</summary>
    public static string DataDirectory
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harbor");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string FilePath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>The saved settings; the defaults when there are none or they cannot be read.</summary>
    public static DockSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new DockSettings();
            return JsonSerializer.Deserialize<DockSettings>(File.ReadAllText(FilePath), Options) ?? new DockSettings();
        }
        catch (Exception ex)
        {
            Log.Error("Could not read settings.json; using the defaults", ex);
            return new DockSettings();
        }
    }

    public static void Save(DockSettings settings)
    {
        try
        {
            // Written beside the file and then swapped in, so a crash mid-write never leaves a
            // half-written settings.json behind.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) { Log.Error("Could not save settings.json", ex); }
    }
}
