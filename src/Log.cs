using Harbor.Services;

namespace Harbor;

/// <summary>
/// harbor.log in the data directory: one timestamped line per event. Past 1 MB the log moves to
/// harbor.old.log, so the two together stay near 2 MB and a bug report can carry both.
/// </summary>
public static class Log
{
    private const long MaxBytes = 1_000_000;
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO ", message, null);

    public static void Error(string message, Exception? ex) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        // Logging must never be the thing that fails, so every I/O problem is swallowed.
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{Environment.CurrentManagedThreadId}] {message}"
                       + (ex is null ? "" : Environment.NewLine + ex) + Environment.NewLine;
            lock (Gate)
            {
                var path = Path.Combine(SettingsService.DataDirectory, "harbor.log");
                var file = new FileInfo(path);
                if (file.Exists && file.Length > MaxBytes)
                    File.Move(path, Path.Combine(SettingsService.DataDirectory, "harbor.old.log"), overwrite: true);
                File.AppendAllText(path, line);
            }
        }
        catch { }
    }
}
