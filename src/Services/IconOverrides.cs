using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Harbor.Services;

/// <summary>
/// Resolves an item to the appropriate artwork icon: a path to the pack's icon for
/// an app or folder, or the Harbor mark for the logo. The lookup walks the icon
/// chain, so the selected set comes first and later ones fill its gaps.
/// Returns null when the pack does not supply one; the caller then falls back to
/// its own behaviour.
/// </summary>
public static class IconOverrides
{
    private const string AppsFolderPrefix = "shell:AppsFolder\\";

    public static void Reset()
    {
        // Clearing these forces the chain, app list and style to be rebuilt from the current
        // settings on next use.
        _chain = null;
        _appIcons = null;
        _styleRead = false;
        // Cached failures are cleared too, so files added since then are found.
        Cache.Clear();
    }

    /// <summary>The logo artwork shipped beside the executable.</summary>
    public static ImageSource? Logo() =>
        Load(Path.Combine(AppContext.BaseDirectory, "Assets", "harbor-logo.png"));

#pragma warning disable CA1416
    public static ImageSource? AppIcon() =>
        Load(Path.Combine(AppContext.BaseDirectory, "Assets", "harbor.png"));
#pragma warning restore CA1416

    /// <summary>
    /// Returns the named artwork from the first folder in the icon chain that has it.
    /// Used for semantic controls rather than per-app icons.
    /// </summary>
    public static ImageSource? Named(string name) =>
        Chain.Select(dir => Path.Combine(dir, name + ".png"))
             .Where(File.Exists)
             .Select(Load)
             .FirstOrDefault();

    /// <summary>
    /// Artwork file for the selected set only and, unlike <see cref="Named"/>, nothing once it
    /// is absent there.
    /// </summary>
    public static ImageSource? NamedInSelectedSet(string name)
    {
        if (Chain.Count == 0) return null;
        // Load caches a null for a missing file, so repeated misses do not touch the disk.
        return Load(Path.Combine(Chain[0], name + ".png"));
    }

    /// <summary>
    /// Resolves the artwork for a taskbar entry: a folder gets the folder icon, and an app
    /// gets the set's icon when its exe, shortcut, app id or AppsFolder item names one.
    /// Otherwise null.
    /// </summary>
    public static ImageSource? For(string? path, string? exeName = null, string? aumid = null)
    {
        // Folders take precedence over every app match below.
        if (path != null && Directory.Exists(path))
            return Named("folder");

        // The exe name is compared without its extension, so "code.exe" matches an "apps/code.png"
        // entry.
        string? exe = exeName is null ? null : Path.GetFileNameWithoutExtension(exeName);
        string? appId = null;
        string? shortcut = null;

        // An AppsFolder item names its app directly; one with a further path part names a shortcut.
        if (path?.StartsWith(AppsFolderPrefix, StringComparison.OrdinalIgnoreCase) == true)
        {
            var rest = path[AppsFolderPrefix.Length..];
            // An item with a backslash after the prefix is treated as a shortcut and matched by
            // its file name; one without is matched by containment, since its app id may carry
            // more around the name.
            if (rest.Contains('\\'))
                shortcut = Path.GetFileNameWithoutExtension(rest);
            else
                appId = rest;
        }
        else if (path != null &&
                 (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                  path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)))
        {
            shortcut = Path.GetFileNameWithoutExtension(path);
        }

        // The first match in chain order wins, and an exact exe or shortcut name is checked
        // alongside partial id matches for each entry in turn.
        foreach (var (name, file) in AppIcons())
        {
            if (string.Equals(exe, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(shortcut, name, StringComparison.OrdinalIgnoreCase)
                || aumid?.Contains(name, StringComparison.OrdinalIgnoreCase) == true
                || appId?.Contains(name, StringComparison.OrdinalIgnoreCase) == true)
                return Load(file);
        }
        return null;
    }

    /// <summary>
    /// The set's artwork for an app if it has one; otherwise the Windows icon, supplied by
    /// <paramref name="windowsIcon"/> or loaded from the path, and blended toward the set's
    /// style when the user has asked for that.
    /// </summary>
    public static ImageSource? ForApp(string? path, string? exeName = null, string? aumid = null, Func<ImageSource?>? windowsIcon = null)
    {
        var pack = For(path, exeName, aumid);
        if (pack != null) return pack;

        // A supplied icon delegate takes precedence over loading from the path; with neither,
        // resolved is null and Apply returns it unchanged.
        var resolved = windowsIcon != null ? windowsIcon() : path != null ? IconService.Get(path, 192, true) : null;
        if (!App.Settings.BlendAppIcons) return resolved;

        // Style may be null when the set defines none, in which case Apply leaves the icon as it
        // is.
        return IconBlender.Apply(resolved, Style);
    }

    /// <summary>The selected set's style, read once rather than per icon.
    /// Resetting the overrides reads it again.</summary>
    private static AppIconStyle? _style;
    private static bool _styleRead;
    private static AppIconStyle? Style
    {
        get
        {
            if (!_styleRead)
            {
                _style = IconThemes.StyleOf(App.Settings.ActiveIconTheme);
                _styleRead = true;
            }
            return _style;
        }
    }

    /// <summary>
    /// The icon chain's app artwork, by app name.
    ///
    /// Walks the chain in order, so an earlier folder wins any name a later one also has.
    /// </summary>
    private static List<(string Name, string File)>? _appIcons;

    private static List<(string Name, string File)> AppIcons()
    {
        if (_appIcons != null) return _appIcons;

        var found = new List<(string Name, string File)>();
        foreach (var dir in Chain)
        {
            var appsDir = Path.Combine(dir, "apps");
            if (!Directory.Exists(appsDir)) continue;
            foreach (var file in Directory.GetFiles(appsDir, "*.png"))
            {
                var key = Path.GetFileNameWithoutExtension(file);
                // An earlier folder in the chain wins any name it shares with a later one.
                if (!found.Any(a => a.Name.Equals(key, StringComparison.OrdinalIgnoreCase)))
                    found.Add((key, file));
            }
        }
        return _appIcons = found;
    }

    // ---- chain resolution ----

    private static List<string>? _chain;
    /// <summary>
    /// Read lazily from settings; a theme change needs Reset to take effect.
    /// </summary>
    private static List<string> Chain => _chain ??= IconThemes.Chain(App.Settings.ActiveIconTheme);

    // ---- load, cached by file ----

    private static readonly Dictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    private static ImageSource? Load(string file)
    {
        // Null results are cached as well, so a missing or broken file is tried only once.
        if (Cache.TryGetValue(file, out var cached)) return cached;

        ImageSource? img = null;
        if (File.Exists(file))
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // An absolute file path is required here for the Uri to be valid.
                bmp.UriSource = new Uri(file);
                // Decode at a fixed 192px so the art scales down to whatever size it is drawn at,
                // and load it whole so the file is not held open.
                bmp.DecodePixelWidth = 192;
                // OnLoad decodes during EndInit, so load errors surface in this try block.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                img = bmp;
            }
            catch (Exception ex)
            {
                Harbor.Log.Error($"Could not load artwork {file}", ex);
            }
        }
        // Stored even when loading failed, so the cache remembers misses.
        Cache[file] = img;
        return img;
    }
}
