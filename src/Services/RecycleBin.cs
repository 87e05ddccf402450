/*
 * Wraps shell calls for the Recycle Bin: counting its items, emptying it, and moving paths into it
 * with undo allowed and no confirmation prompt.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Harbor.Native;

namespace Harbor.Services;

public static class RecycleBin
{
    public static long ItemCount()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        // A failed query returns 0, indistinguishable from an empty bin.
        return Win32.SHQueryRecycleBin(null, ref info) == 0 ? info.i64NumItems : 0;
    }

    public static void Empty(nint owner) => Win32.SHEmptyRecycleBin(owner, null, 0);

    /// <summary>Sends the paths to the Recycle Bin.</summary>
    public static void Recycle(IEnumerable<string> paths, nint owner)
    {
        // Double-null terminated, one path per string.
        var from = string.Join("\0", paths) + "\0";

        var op = new SHFILEOPSTRUCT
        {
            hwnd = owner,
            wFunc = Win32.FO_DELETE,
            pFrom = from,
            fFlags = Win32.FOF_ALLOWUNDO | Win32.FOF_NOCONFIRMATION,
        };

        var rc = Win32.SHFileOperation(ref op);
        // Failure is only logged, so callers never learn it happened.
        if (rc != 0) Log.Error($"Recycle failed with code {rc}", null!);
    }
}
