/*
 * Holds a window's handle, executable path and name, Aumid and title, plus a derived key.
 */
namespace Harbor.Services;

public readonly record struct AppWindow(
    nint Handle,
    string? ExePath,
    string? ExeName,
    string? Aumid,
    string Title)
{
    /// <summary>
    /// Falls back from Aumid, to the lowercased ExePath, to the handle's decimal text.
    /// </summary>
    public string Key => Aumid ?? ExePath?.ToLowerInvariant() ?? Handle.ToString();
}
