/*
 * Pairs two ints, cx then cy, laid out in declaration order for native interop calls.
 */
using System.Runtime.InteropServices;

namespace Harbor.Native;

[StructLayout(LayoutKind.Sequential)]
internal struct SIZE
{
    public int cx;
    public int cy;
    public SIZE(int cx, int cy) { this.cx = cx; this.cy = cy; }
}
