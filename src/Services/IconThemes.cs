using System.IO;
using System.Text.Json;
using System.Windows.Media;

namespace Harbor.Services;

/// <summary>
/// Icon themes in the shape XDG uses on Linux desktops: a folder of icons with an index that names
/// the theme it is based on, so installing one is copying a folder and a partial theme falls back
/// to the themes behind it.
///
/// Layout, per theme directory:
///   Name/theme.json          name, basedOn, appIcons (all optional)
/// </summary>
public sealed record IconTheme(string Name, string Directory, string? BasedOn, bool BuiltIn, AppIconStyle? AppStyle = null);

/// <summary>
/// Colour conventions that can be retinted while preserving the drawing. A null result means the
/// icon is rendered exactly as Windows supplied it.
/// </summary>
public sealed record AppIconStyle(string Mode, Color Color, double Strength);

public static class IconThemes
{
    /// <summary>Built-ins ship in the app's Assets/Themes; user themes live in Themes under the data directory.</summary>
    public static string BuiltInRoot { get; } = Path.Combine(AppContext.BaseDirectory, "Assets", "Themes");
    public static string UserRoot { get; } = Path.Combine(SettingsService.DataDirectory, "Themes");

    /// <summary>The theme that shows icons exactly as Windows supplies them.</summary>
    public const string WindowsIcons = "Windows";
    public const string Default = "Ceramic";

    public static List<IconTheme> All()
    {
        var found = new List<IconTheme>();
        // User themes come first, so a user theme beats a built-in of the same name.
        foreach (var (root, builtIn) in new[] { (UserRoot, false), (BuiltInRoot, true) })
        {
            if (!Directory.Exists(root))
            {
                continue;
            }
            // Sorted so that among duplicate names in one root the first in name order wins,
            // independent of file system order.
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase))
            {
                var theme = Read(dir, builtIn);
                // The name may come from theme.json rather than the folder, so duplicates are
                // matched by name, ignoring case.
                if (!found.Any(t => t.Name.Equals(theme.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    found.Add(theme);
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Directories of the theme for this name, most specific first, each followed by the theme it
    /// is based on. A directory is never visited twice and the chain holds at most five themes.
    /// </summary>
    public static List<string> Chain(string name)
    {
        var chain = new List<string>();
        // The Windows set keeps the drawings Windows chose, so it has no theme directories.
        if (string.Equals(name, WindowsIcons, StringComparison.OrdinalIgnoreCase))
        {
            return chain;
        }
        // Every call rescans both roots and rereads each manifest.
        var all = All();
        // An unknown name falls back to the default theme; if that is missing as well the chain is
        // empty.
        var current = Find(all, name) ?? Find(all, Default);
        // The five-theme cap and the visited check both stop circular or very long basedOn links.
        while (current != null && chain.Count < 5 && !chain.Contains(current.Directory))
        {
            chain.Add(current.Directory);
            // A basedOn that names no theme ends the chain there.
            current = current.BasedOn == null ? null : Find(all, current.BasedOn);
        }
        return chain;
    }

    public static AppIconStyle? StyleOf(string name)
    {
        if (string.Equals(name, WindowsIcons, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var all = All();
        // Like the chain, an unknown name uses the default theme's style.
        var theme = Find(all, name) ?? Find(all, Default);
        return theme?.AppStyle;
    }

    private static IconTheme? Find(List<IconTheme> all, string name) =>
        name == null ? null : all.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static IconTheme Read(string dir, bool builtIn)
    {
        string name = Path.GetFileName(dir);
        string? basedOn = null;
        AppIconStyle? appStyle = null;
        string manifest = Path.Combine(dir, "theme.json");
        if (File.Exists(manifest))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                // Only a non-empty string replaces the folder name; a non-string value throws and
                // the whole manifest is dropped.
                if (doc.RootElement.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } s)
                {
                    name = s;
                }
                if (doc.RootElement.TryGetProperty("basedOn", out var b) && b.GetString() is { Length: > 0 } parent)
                {
                    basedOn = parent;
                }
                if (doc.RootElement.TryGetProperty("appIcons", out var e) && e.ValueKind == JsonValueKind.Object)
                {
                    appStyle = ReadStyle(e);
                }
            }
            catch (Exception ex) { Log.Error($"Invalid theme.json in {dir}", ex); }
        }
        return new IconTheme(name, dir, basedOn, builtIn, appStyle);
    }

    private static AppIconStyle? ReadStyle(JsonElement e)
    {
        string mode = e.TryGetProperty("style", out var s) ? (s.GetString() ?? "").ToLowerInvariant() : "";
        // Any other style, or a missing one, means no retinting.
        if (mode is not ("soften" or "tint" or "mono"))
        {
            return null;
        }
        Color color = Colors.Gray;
        // An unparsable colour throws here, discarding the whole manifest in Read.
        if (e.TryGetProperty("color", out var c) && c.GetString() is { Length: > 0 } text &&
            ColorConverter.ConvertFromString(text) is Color parsed)
        {
            color = parsed;
        }
        // Strength is clamped to 0..1; a missing or non-numeric value gives 0.5.
        double strength = e.TryGetProperty("strength", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var value)
            ? Math.Clamp(value, 0, 1)
            : .5;
        return new AppIconStyle(mode, color, strength);
    }
}
