using System.Windows.Threading;
using System.Runtime.InteropServices;
using Harbor.Native;

namespace Harbor.Services;

/// <summary>Installed desktop applications Harbor can pick from.</summary>
public static class AppCatalog
{
    /// <summary>Shell folder that lists installed desktop (Win32) apps.</summary>
    public const string AppsFolderPrefix = "shell:AppsFolder\\";
    public const int IconSize = 128;
    private const string AppsFolderClsid = "shell:::{4234d49b-0245-4df3-b780-3893943456e1}";

    // Uninstallers and secondary entries Shell\AppsFolder also lists.
    private static readonly string[] IgnoredExtensions =
        [".url", ".chm", ".pdf", ".txt", ".htm", ".html", ".rtf"];
    private static readonly string[] IgnoredPrefixes =
        ["Uninstall", "Désinstaller", "Désinstallation"];

    /// <summary>
    /// Refresh replaces the whole list rather than mutating it, so readers holding an older list
    /// keep a consistent snapshot.
    /// </summary>
    private static volatile List<AppEntry>? _apps;
    private static DateTime _loadedAt;
    private static int _refreshing;

    /// Touching this only blocks for shell enumeration on first use;
    /// afterwards a background thread re-enumerates once a minute so
    /// newly installed programs appear without restart.
    public static IReadOnlyList<AppEntry> Apps
    {
        get
        {
            // The first access loads synchronously on the calling thread and blocks until the
            // shell enumeration finishes.
            if (_apps == null)
            {
                _apps = Load();
                _loadedAt = DateTime.UtcNow;
            }
            else if (DateTime.UtcNow - _loadedAt > TimeSpan.FromMinutes(1) &&
                     Interlocked.Exchange(ref _refreshing, 1) == 0)
            {
                // The timestamp is set before the thread starts, so calls within the next minute
                // don't trigger another refresh. The Interlocked flag keeps refreshes to one at a
                // time.
                _loadedAt = DateTime.UtcNow;
                var thread = new System.Threading.Thread(() =>
                {
                    try { _apps = Load(); }
                    catch (Exception ex) { Log.Error("App catalog refresh failed", ex); }
                    finally { Interlocked.Exchange(ref _refreshing, 0); }
                })
                { IsBackground = true, Name = "Harbor app catalog" };
                // The Shell.Application COM object is created on this thread and needs an STA
                // apartment.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
            }

            return _apps;
        }
    }

    /// <summary>
    /// An exact id match wins over an executable-name match. With several matches, the first in
    /// name order is returned.
    /// </summary>
    public static AppEntry? Find(string? aumid, string? exeName)
    {
        if (aumid != null && Apps.FirstOrDefault(a => a.Id.Equals(aumid, StringComparison.OrdinalIgnoreCase))
            is { } byId)
            return byId;
        if (exeName != null && Apps.FirstOrDefault(a =>
                a.Id.EndsWith("\\" + exeName, StringComparison.OrdinalIgnoreCase)) is { } byExe)
            return byExe;
        return null;
    }

    public static void ResetIcons(Dispatcher dispatcher)
    {
        // If the catalog was never loaded, nothing is reset and no load is forced.
        var apps = _apps;
        if (apps == null) return;
        foreach (var app in apps) app.ResetIcon();
        PreloadIcons(dispatcher);
    }

    /// Decodes app icons one at a time during idle so neither the Alt+Tab picker
    /// nor the dock's app search pauses later — each decode is shell
    /// COM work that shouldn't land while the user is interacting.
    public static void PreloadIcons(Dispatcher dispatcher)
    {
        // Each icon is queued as a separate idle operation, so input and rendering can run between
        // decodes.
        foreach (var app in Apps)
            dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(app.EnsureIcon));
    }

    private static List<AppEntry> Load()
    {
        // Entries are reused by id so icons already decoded survive a refresh.
        var previous = _apps?.ToDictionary(a => a.Id, StringComparer.OrdinalIgnoreCase);
        var list = new List<AppEntry>();
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return list;
            dynamic shell = Activator.CreateInstance(shellType)!;
            try
            {
                dynamic items = shell.NameSpace(AppsFolderClsid).Items();
                int count = items.Count;
                // Entries are deduplicated by display name, and the first one the shell lists is
                // kept.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < count; i++)
                {
                    dynamic item = items.Item(i);
                    string name = item.Name;
                    string id = item.Path;
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id) ||
                        Ignore(name, id) || !seen.Add(name))
                        continue;
                    list.Add(previous != null && previous.TryGetValue(id, out var keep)
                        ? keep
                        : new AppEntry(name, id));
                }
            }
            finally
            {
#pragma warning disable CA1416
                // Dynamic interop: the compiler cannot bind this and emits a
                // runtime COM call.
                Marshal.FinalReleaseComObject(shell);
#pragma warning restore CA1416
            }
        }
        catch (Exception ex) { Log.Error("Could not enumerate installed apps", ex); }
        // The sort also runs after a failed enumeration, so a partial or empty list comes back
        // sorted.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return list;
    }

    private static bool Ignore(string name, string id) =>
        IgnoredExtensions.Any(e => id.EndsWith(e, StringComparison.OrdinalIgnoreCase)) ||
        IgnoredPrefixes.Any(p => name.StartsWith(p, StringComparison.CurrentCultureIgnoreCase));
}
