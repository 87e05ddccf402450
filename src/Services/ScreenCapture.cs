using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Harbor.Native;

namespace Harbor.Services;

/// <summary>A soft picture of the desktop for Launchpad's backdrop.</summary>
public static class ScreenCapture
{
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(nint dc, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool StretchBlt(nint dest, int x, int y, int width, int height,
        nint source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, uint rop);

    private const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;
    private const int HALFTONE = 4;
    private const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;

    /// <summary>The primary screen shrunk by <paramref name="downscale"/> and blurred by
    /// <paramref name="radius"/> pixels of the shrunk picture; frozen, so any thread may use it.</summary>
    public static BitmapSource CaptureBlurred(int downscale, int radius)
    {
        // Physical pixels: Harbor is per-monitor DPI aware.
        int screenWidth = GetSystemMetrics(SM_CXSCREEN), screenHeight = GetSystemMetrics(SM_CYSCREEN);
        int width = Math.Max(1, screenWidth / downscale), height = Math.Max(1, screenHeight / downscale);

        var screen = Win32.GetDC(0);
        var memory = CreateCompatibleDC(screen);
        // A negative height makes the rows run top-down, the order BitmapSource.Create expects.
        var header = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = width, biHeight = -height, biPlanes = 1, biBitCount = 32,
        };
        var bitmap = CreateDIBSection(screen, ref header, 0, out var bits, 0, 0);
        var previous = SelectObject(memory, bitmap);
        // HALFTONE averages every screen pixel a shrunk pixel covers, so the shrink is already a
        // first blur. CAPTUREBLT takes layered windows (the dock, the menu bar) along.
        SetStretchBltMode(memory, HALFTONE);
        StretchBlt(memory, 0, 0, width, height, screen, 0, 0, screenWidth, screenHeight, SRCCOPY | CAPTUREBLT);
        var pixels = new byte[width * height * 4];
        Marshal.Copy(bits, pixels, 0, pixels.Length);
        SelectObject(memory, previous);
        Win32.DeleteObject(bitmap);
        DeleteDC(memory);
        Win32.ReleaseDC(0, screen);

        var scratch = new byte[pixels.Length];
        // Three box blurs each way come close to a Gaussian blur of the same radius.
        for (var pass = 0; pass < 3; pass++)
        {
            BoxBlur(pixels, scratch, height, width, radius, 4, width * 4);
            BoxBlur(scratch, pixels, width, height, radius, width * 4, 4);
        }

        var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Averages each pixel with the <paramref name="radius"/> pixels on either side along its
    /// line, keeping a running sum. Rows and columns share it: <paramref name="step"/> is the byte
    /// distance between neighbours on a line, <paramref name="lineStep"/> between lines. A 1920
    /// pixel wide row is (lines: height, length: 1920, step: 4, lineStep: 7680). Past either end
    /// the edge pixel repeats.
    /// </summary>
    private static void BoxBlur(byte[] from, byte[] to, int lines, int length, int radius, int step, int lineStep)
    {
        var window = radius * 2 + 1;
        for (var line = 0; line < lines; line++)
        {
            var start = line * lineStep;
            // Blue, green, red; the fourth byte is unused in Bgr32.
            for (var c = 0; c < 3; c++)
            {
                var sum = 0;
                for (var i = -radius; i <= radius; i++)
                    sum += from[start + Math.Clamp(i, 0, length - 1) * step + c];
                for (var i = 0; i < length; i++)
                {
                    to[start + i * step + c] = (byte)(sum / window);
                    sum += from[start + Math.Min(i + radius + 1, length - 1) * step + c]
                           - from[start + Math.Max(i - radius, 0) * step + c];
                }
            }
        }
    }
}
