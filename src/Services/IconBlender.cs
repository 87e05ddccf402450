using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Harbor.Services;

/// <summary>
/// Recolours an app icon's opaque pixels toward a style's colour, so application
/// icons match the surrounding icon set instead of keeping their own colours.
/// Alpha is untouched, so transparent corners and soft edges survive.
/// </summary>
public static class IconBlender
{
    public static ImageSource Apply(ImageSource icon, AppIconStyle style)
    {
        // Non-bitmap icons, a missing style or a zero strength are returned unchanged and are not
        // cached.
        if (icon is not BitmapSource src || style == null || style.Strength <= 0)
            return icon;

        // A new style invalidates every entry keyed against the old one in a single move.
        if (!Equals(style, _cachedFor)) { _cache = new(); _cachedFor = style; }

        // A failed blend is cached as the original icon, so it is not retried until the style
        // changes.
        if (_cache.TryGetValue(icon, out var hit)) return hit!;

        ImageSource result;
        try { result = Recolor(src, style); }
        catch (Exception ex) { Harbor.Log.Error("Could not blend app icon", ex); result = icon; }

        _cache.AddOrUpdate(icon, result);
        return result;
    }

    private static BitmapSource Recolor(BitmapSource source, AppIconStyle style)
    {
        // Converting to Bgra32 fixes the byte order as blue, green, red, alpha for the loop below.
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        int stride = w * 4;
        var px = new byte[stride * h];
        bgra.CopyPixels(px, stride, 0);

        double k = style.Strength;
        double tr = style.Color.R / 255.0, tg = style.Color.G / 255.0, tb = style.Color.B / 255.0;

        // The fill runs from a dark shade of the style colour to a light one,
        // following each pixel's luminance.
        var fillDark = (tr * 0.22, tg * 0.22, tb * 0.22);
        // For pure white the light end is 1.0; for black it is 0.55, so bright pixels never reach
        // full black.
        var fillLight = (0.55 + tr * 0.45, 0.55 + tg * 0.45, 0.55 + tb * 0.45);

        for (int i = 0; i < px.Length; i += 4)
        {
            byte a = px[i + 3];
            // Fully transparent pixels are left alone; their colour is invisible.
            if (a == 0) continue;

            double B = px[i] / 255.0, G = px[i + 1] / 255.0, R = px[i + 2] / 255.0;
            // Rec. 709 luma weights; the channels are used without gamma linearisation.
            double lum = 0.2126 * R + 0.7152 * G + 0.0722 * B;

            double nr, ng, nb;
            if (style.Mode == "soften")
            {
                // Keep the icon's own palette, mute its saturation, and nudge it toward
                // a mid grey.
                nr = Lerp(R, lum, k);
                ng = Lerp(G, lum, k);
                nb = Lerp(B, lum, k);
                const double paper = 0.5;
                // At full strength the muted colour moves 12% of the way to grey, e.g. white 1.0
                // becomes 0.94.
                nr = Lerp(nr, paper, k * 0.12);
                ng = Lerp(ng, paper, k * 0.12);
                nb = Lerp(nb, paper, k * 0.12);
            }
            else
            {
                var fill = (Lerp(fillDark.Item1, fillLight.Item1, lum),
                            Lerp(fillDark.Item2, fillLight.Item2, lum),
                            Lerp(fillDark.Item3, fillLight.Item3, lum));

                // Mono replaces the colour outright rather than toward it.
                double weight = style.Mode == "mono" ? 1 : k;
                nr = Lerp(R, fill.Item1, weight);
                ng = Lerp(G, fill.Item2, weight);
                nb = Lerp(B, fill.Item3, weight);
            }

            // Only the colour bytes are written; alpha in px[i + 3] keeps its original value.
            px[i] = ToByte(nb);
            px[i + 1] = ToByte(ng);
            px[i + 2] = ToByte(nr);
        }

        var outBmp = BitmapSource.Create(w, h, source.DpiX, source.DpiY,
            PixelFormats.Bgra32, null, px, stride);
        // Frozen so it can be shared across threads and stored in the static cache.
        outBmp.Freeze();
        return outBmp;
    }

    // Keyed by reference identity, never GetHashCode.
    // Weak keys let an icon nobody holds any more be collected instead of pinned for the life of the
    // process, and the whole table goes when the style it was tinted to stops being current.
    private static ConditionalWeakTable<ImageSource, ImageSource> _cache = new();
    private static AppIconStyle? _cachedFor;

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
    /// <summary>
    /// Rounds and clamps, so values outside 0 to 1 still map to a valid byte.
    /// </summary>
    private static byte ToByte(double v) => (byte)Math.Clamp(Math.Round(v * 255), 0, 255);
}
