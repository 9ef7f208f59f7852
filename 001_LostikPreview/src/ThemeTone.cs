/*
 * Rotates the purple chrome colours of the UI to a chosen hue, or turns them grey when the hue is
 * 360. Brush and Stop create brushes and gradient stops in the current tone. If the original
 * colour counts as chrome, it is stored beside a weak reference so that Apply can recolour the
 * object in place. Chrome recolours bitmaps pixel by pixel with SkiaSharp and caches them by URI
 * until the next Apply. Apply then clears that cache and raises Changed so controls fetch fresh
 * bitmaps. It disposes the old bitmaps later on the UI thread.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;

namespace LostikPreview;

internal static class ThemeTone
{
    /// <summary>
    /// At this hue Convert returns colours unchanged, so the art is shown as stored.
    /// </summary>
    public const int DefaultHue = 270;
    public static event Action? Changed;
    public static int Hue { get; private set; } = DefaultHue;

    private static readonly List<(WeakReference<SolidColorBrush> Target, Color Original)> brushes = [];
    private static readonly List<(WeakReference<GradientStop> Target, Color Original)> stops = [];
    private static readonly Dictionary<Uri, Bitmap> tinted = [];

    /// <summary>
    /// Chrome means hue 210–335, neither near-grey nor fully saturated, and lighter than 0.1; for
    /// example H 280, S 0.5, L 0.4 qualifies.
    /// </summary>
    private static bool IsChrome(HslColor color)
        => color.S is > 0.015 and < 0.9 && color.H is >= 210 and <= 335 && color.L > 0.1;

    private static Color Convert(Color original)
    {
        if (Hue == DefaultHue) return original;
        var source = original.ToHsl();
        if (!IsChrome(source)) return original;
        if (Hue == 360) return new HslColor(source.A, 0, 0, source.L).ToRgb();
        // The source hue shifts by the offset from 270: a target of 30 turns 280 into 40, and the
        // +360 keeps the result non-negative.
        var hue = (source.H + Hue - DefaultHue + 360) % 360;
        return new HslColor(source.A, hue, source.S, source.L).ToRgb();
    }

    public static SolidColorBrush Brush(string hex)
    {
        var original = Color.Parse(hex);
        var brush = new SolidColorBrush(Convert(original));
        if (IsChrome(original.ToHsl()))
        {
            // Dead weak references are purged once every 256 additions so the list does not grow
            // without bound; non-chrome colours are never tracked because Convert leaves them as
            // they are.
            if (brushes.Count % 256 == 255) brushes.RemoveAll(static entry => !entry.Target.TryGetTarget(out _));
            brushes.Add((new WeakReference<SolidColorBrush>(brush), original));
        }
        return brush;
    }

    public static GradientStop Stop(string hex, double offset)
    {
        var original = Color.Parse(hex);
        var stop = new GradientStop(Convert(original), offset);
        if (IsChrome(original.ToHsl()))
        {
            if (stops.Count % 256 == 255) stops.RemoveAll(static entry => !entry.Target.TryGetTarget(out _));
            stops.Add((new WeakReference<GradientStop>(stop), original));
        }
        return stop;
    }

    public static void Apply(int hue)
    {
        if (hue == Hue) return;
        Hue = hue;
        brushes.RemoveAll(entry => !entry.Target.TryGetTarget(out _));
        stops.RemoveAll(entry => !entry.Target.TryGetTarget(out _));
        foreach (var (target, original) in brushes)
            if (target.TryGetTarget(out var brush)) brush.Color = Convert(original);
        foreach (var (target, original) in stops)
            if (target.TryGetTarget(out var stop)) stop.Color = Convert(original);

        // Controls may still draw the old bitmaps until they refresh. The finally block queues
        // their disposal at Background priority even if a Changed handler throws.
        var previous = tinted.Values.ToArray();
        tinted.Clear();
        try
        {
            Changed?.Invoke();
        }
        finally
        {
            if (previous.Length != 0)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    foreach (var bitmap in previous) bitmap.Dispose();
                }, DispatcherPriority.Background);
            }
        }
    }

    public static Bitmap Chrome(Uri uri, Func<Bitmap> original,
        bool neutralOnly = false, bool warmChrome = false)
    {
        // At the default hue, only warm-chrome requests are tinted; all others get the caller's
        // untinted bitmap, which is not stored here.
        if (Hue == DefaultHue && !warmChrome) return original();
        // The key is the URI alone, so the flags of the first call for a URI decide the cached
        // result until the next Apply.
        if (tinted.TryGetValue(uri, out var cached)) return cached;

        using var stream = AssetLoader.Open(uri);
        using var source = SKBitmap.Decode(stream);
        for (var y = 0; y < source.Height; y++)
        for (var x = 0; x < source.Width; x++)
        {
            var pixel = source.GetPixel(x, y);
            if (pixel.Alpha == 0) continue;
            // With neutralOnly, a pixel changes only if green is at least 116, red is between
            // green and green + 8, and blue is at most 20 above green.
            if (neutralOnly && (pixel.Blue - pixel.Green > 20
                || pixel.Red - pixel.Green > 8 || pixel.Red < pixel.Green || pixel.Green < 116))
                continue;
            var color = new Color(pixel.Alpha, pixel.Red, pixel.Green, pixel.Blue);
            var hsl = color.ToHsl();
            // Warm pixels (hue 15–67, saturation above 0.12) take the target hue with 0.48 of
            // their saturation, or become grey at 360; every other pixel goes through Convert.
            var mutedWarm = warmChrome && hsl.H is >= 15 and <= 67 && hsl.S > 0.12;
            var next = mutedWarm
                ? new HslColor(hsl.A, Hue == 360 ? 0 : Hue, Hue == 360 ? 0 : hsl.S * 0.48, hsl.L).ToRgb()
                : Convert(color);
            source.SetPixel(x, y, new SKColor(next.R, next.G, next.B, next.A));
        }

        // The pixels are re-encoded as PNG because an Avalonia Bitmap is built from a stream.
        using var data = source.Encode(SKEncodedImageFormat.Png, 100);
        using var converted = data.AsStream();
        return tinted[uri] = new Bitmap(converted);
    }
}
