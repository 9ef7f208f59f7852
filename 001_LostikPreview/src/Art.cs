/*
 * Loads PNG art by name from the app's embedded resources and keeps each one in memory, and draws
 * themed chrome with it. Strip is a three-part skin: a fixed-size start cap, a stretched middle
 * and a fixed-size end cap, all recoloured through ThemeTone. While it is attached to the window,
 * ThemeTone.Changed makes it redraw. OutlineLabel draws single-line text as filled glyph outlines
 * and leaves every other case to TextBlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;

namespace LostikPreview;

internal static class Art
{
    /// <summary>
    /// Keyed by asset name and never emptied, so each bitmap lives until the process exits.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Cache = [];
    public static Bitmap Get(string name)
    {
        // "online" is served from the brand icons, which keep their own cache, so it never reaches
        // this folder or this dictionary.
        if (name == "online") return LostikIcons.Get(BrandIcon.Online);
        if (Cache.TryGetValue(name, out var bitmap)) return bitmap;
        using var stream = AssetLoader.Open(new Uri($"avares://LostikPreview/Art/{name}.png"));
        Cache[name] = bitmap = new Bitmap(stream);
        return bitmap;
    }
}

/// <summary>
/// Left and right are the top and bottom caps when Vertical is set.
/// </summary>
internal class Strip : Control
{
    public required string Kind { get; init; }
    public bool Vertical { get; init; }
    public string State { get; init; } = "normal";
    /// <summary>
    /// The static event would keep the control alive, so it is subscribed only while the strip is
    /// in the visual tree.
    /// </summary>
    public Strip() { AttachedToVisualTree += (_, _) => ThemeTone.Changed += InvalidateVisual; DetachedFromVisualTree += (_, _) => ThemeTone.Changed -= InvalidateVisual; }
    public override void Render(DrawingContext dc)
    {
        Bitmap bitmap(string side)
        {
            // For example, Kind "tab" and the default State give "skin-tab-normal-left".
            var key = $"skin-{Kind}-{State}-{side}";
            return ThemeTone.Chrome(new Uri($"avares://LostikPreview/Art/{key}.png"), () => Art.Get(key));
        }

        var left = bitmap("left");
        var mid = bitmap("mid");
        var right = bitmap("right");
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (Vertical)
        {
            // Caps keep their pixel height and only the middle stretches: with height 100 and caps
            // of 6 and 4, the middle fills 6 to 96.
            var top = left.PixelSize.Height;
            var bottom = right.PixelSize.Height;
            dc.DrawImage(left, new Rect(0, 0, width, top));
            dc.DrawImage(mid, new Rect(0, top, width, height - top - bottom));
            dc.DrawImage(right, new Rect(0, height - bottom, width, bottom));
            return;
        }

        // With width 200 and 8-pixel caps, the middle spans 8 to 192 and the right cap starts at
        // 192.
        var start = left.PixelSize.Width;
        var end = right.PixelSize.Width;
        dc.DrawImage(left, new Rect(0, 0, start, height));
        dc.DrawImage(mid, new Rect(start, 0, width - start - end, height));
        dc.DrawImage(right, new Rect(width - end, 0, end, height));
    }
}

internal sealed class OutlineLabel : TextBlock
{
    protected override void RenderTextLayout(DrawingContext context, Point origin)
    {
        // The outline path is taken only for exactly one line whose drawable runs are all shaped
        // glyph runs.
        var line = TextLayout.TextLines is { Count: 1 } lines
            && !lines[0].TextRuns.Any(static run => run is DrawableTextRun drawable and not ShapedTextRun)
            ? lines[0]
            : null;
        if (line is null)
        {
            base.RenderTextLayout(context, origin);
            return;
        }

        if (Foreground is not { } brush)
        {
            return;
        }

        // Starting from line.Start keeps the alignment offset, and each run then advances x by its
        // own width.
        var x = origin.X + line.Start;
        foreach (var run in line.TextRuns.OfType<ShapedTextRun>())
        {
            using (context.PushTransform(Matrix.CreateTranslation(x, origin.Y)))
                context.DrawGeometry(brush, null, run.GlyphRun.BuildGeometry());
            x += run.Size.Width;
        }

        if (TextDecorations?.Count > 0)
        {
            // Any non-empty decoration collection gives this same single line, one unit below the
            // baseline and as wide as the text.
            var y = origin.Y + line.Baseline + 1;
            context.DrawLine(new Pen(brush), new Point(origin.X + line.Start, y), new Point(origin.X + line.Start + line.Width, y));
        }
    }
}
