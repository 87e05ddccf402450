using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Harbor.Native;

namespace Harbor.Services;

/// <summary>
/// Icons from the Windows shell, rendered to WPF <see cref="ImageSource"/> values. Handles every
/// shape an icon comes in: ordinary colour bitmaps, 32-bit PNG-style icons, icons with alpha, and
/// the legacy flat icons without any alpha, which are made fully opaque.
/// </summary>
public static class IconService
{
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Icon for a path or shell parsing name (such as shell:AppsFolder\...).</summary>
    public static ImageSource? Get(string parsingName, int size = 192, bool cache = true)
    {
        // Size is part of the key, so the same item asked for at two sizes gets two entries; a
        // null result is cached as well, so a failed item is not retried.
        string key = $"{size}|{parsingName}";
        // Looked up even when cache is false; that flag only controls whether a fresh load is
        // stored.
        if (Cache.TryGetValue(key, out var hit))
        {
            return hit;
        }
        var image = Load(parsingName, size);
        if (cache)
        {
            Cache[key] = image;
        }
        return image;
    }

    private static ImageSource? Load(string parsingName, int size)
    {
        IShellItemImageFactory? factory = null;
        try
        {
            Win32.SHCreateItemFromParsingName(parsingName, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out factory);
            // A nonzero HRESULT or a zero handle both mean no image, and nothing below runs on
            // either.
            if (factory.GetImage(new SIZE(size, size), SIIGBF.BiggerSizeOk | SIIGBF.IconOnly, out nint hbitmap) != 0 || hbitmap == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                return FromHBitmap(hbitmap);
            }
            finally
            {
                // The HBITMAP belongs to this method once GetImage returns it, so it is deleted
                // here even when conversion throws.
                Win32.DeleteObject(hbitmap);
            }
        }
        catch (FileNotFoundException)
        {
            Log.Info($"No icon file at {parsingName}; using a fallback");
            return null;
        }
        catch (Exception ex)
        {
            Log.Error($"Icon load failed for {parsingName}", ex);
            return null;
        }
        finally
        {
            if (factory != null)
            {
                // Runs on every path, including the catch returns, so the COM reference is never
                // left to the finalizer.
                Marshal.ReleaseComObject(factory);
            }
        }
    }

    private static BitmapSource? FromHBitmap(nint hbitmap)
    {
        if (Win32.GetObject(hbitmap, Marshal.SizeOf<BITMAP>(), out var info) == 0)
        {
            return null;
        }
        int width = info.bmWidth;
        // A negative bmHeight marks a top-down bitmap; the row count is the magnitude either way.
        int height = Math.Abs(info.bmHeight);

        var header = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height,   // top-down, so rows come out in writing order
            biPlanes = 1,
            biBitCount = 32,
        };
        // Four bytes per pixel because the header asks for 32 bits; for example 192 by 192 gives
        // 147,456 bytes.
        var pixels = new byte[width * height * 4];
        nint dc = Win32.GetDC(IntPtr.Zero);
        try
        {
            if (Win32.GetDIBits(dc, hbitmap, 0, (uint)height, pixels, ref header, 0) == 0)
            {
                return null;
            }
        }
        finally
        {
            // The screen DC is released even when GetDIBits fails and null is returned.
            Win32.ReleaseDC(IntPtr.Zero, dc);
        }

        // Which kind of pixel data is this? 32-bit icons carry real alpha; anything else leaves the
        // fourth byte as padding and has to be treated as fully opaque or it renders as white/clear.
        bool anyAlpha = false;
        // Starts true and is cleared by the first pixel with a colour channel above its alpha.
        bool premultiplied = true;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte a = pixels[i + 3];
            if (a != 0)
            {
                anyAlpha = true;
            }
            // premultiplied BGRA can never have a channel above its alpha
            if (pixels[i] > a || pixels[i + 1] > a || pixels[i + 2] > a)
            {
                premultiplied = false;
            }
        }
        // A bitmap whose alpha bytes are all zero carries none, so every pixel is made opaque and
        // straight alpha is used.
        if (!anyAlpha)
        {
            for (int i = 3; i < pixels.Length; i += 4)
            {
                pixels[i] = 255;
            }
            premultiplied = false;
        }

        // Pbgra32 only when no pixel breaks the premultiplied rule; otherwise WPF treats the bytes
        // as straight alpha.
        var format = premultiplied ? PixelFormats.Pbgra32 : PixelFormats.Bgra32;
        BitmapSource source = BitmapSource.Create(width, height, 96, 96, format, null, pixels, width * 4);
        return Normalize(source, pixels, width, height);
    }

    /// <summary>
    /// Shell icons come with uneven optical size: file-type icons stroke out to the cell edge, but
    /// app icons often carry transparent padding. At the same nominal size those render visibly
    /// smaller than the file icons beside them. Trimming to the drawn content and scaling it to the
    /// same share of the cell puts them all in one optical plane; artwork that already fills most
    /// of its cell is left alone.
    /// </summary>
    private static BitmapSource Normalize(BitmapSource source, byte[] pixels, int width, int height)
    {
        // Starts as an inverted box, so right stays -1 when no pixel is drawn.
        int left = width, top = height, right = -1, bottom = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Alpha of 8 or less counts as empty, so faint halo pixels do not widen the box.
                if (pixels[(y * width + x) * 4 + 3] > 8)
                {
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }
            }
        }
        // The larger side sets the scale, so the content keeps its aspect ratio.
        int contentSize = Math.Max(right - left + 1, bottom - top + 1);
        // Nothing drawn, or content already at least 62% of the width: returned as is. At 192 that
        // is about 119 pixels.
        if (right < 0 || contentSize >= width * 0.62)
        {
            source.Freeze();
            return source;
        }
        var cropped = new CroppedBitmap(source, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
        // The content's longer side is scaled to 86% of the width; for 80 pixels of content at 192
        // the scale is about 2.06.
        double scale = width * 0.86 / contentSize;
        double w = cropped.PixelWidth * scale, h = cropped.PixelHeight * scale;
        var visual = new DrawingVisual();
        using (DrawingContext ctx = visual.RenderOpen())
        {
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            // Centred in a cell of the original size, so the output has the same dimensions as the
            // input.
            ctx.DrawImage(cropped, new Rect((width - w) / 2, (height - h) / 2, w, h));
        }
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
