using System.Globalization;
using Harbor.Native;

namespace Harbor.Services;

/// <summary>
/// Which keyboard language each window has active, and how to switch it.
/// </summary>
public static class KeyboardLayouts
{
    /// <summary>
    /// With a null buffer the call returns the number of installed layouts.
    /// </summary>
    public static bool Several => Win32.GetKeyboardLayoutList(0, null) > 1;

    /// <summary>Two-letter tag and full name for the window's thread, or null when the window has none.</summary>
    public static (string Code, string Name)? For(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return null;
        }
        uint thread = Win32.GetWindowThreadProcessId(hwnd, out _);
        // The low word of the HKL is the language identifier.
        int lcid = (int)(Win32.GetKeyboardLayout(thread).ToInt64() & 0xFFFF);
        // Zero means no language came back for that thread, which is reported as null.
        if (lcid == 0)
        {
            return null;
        }
        try
        {
            var culture = CultureInfo.GetCultureInfo(lcid);
            return (culture.TwoLetterISOLanguageName.ToUpperInvariant(), culture.DisplayName);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Next layout for the focused thread: the same chord Windows' own switcher fires.
    /// </summary>
    public static void Next() => Win32.SendChord(Win32.VK_LWIN, Win32.VK_SPACE);
}
