/*
 * Draws a progress bar from two themed textures: the empty one fills the bounds, and the filled
 * one is clipped to the left fraction. Set clamps the value to 0–1 and redraws. Theme changes
 * trigger a redraw only while the control is attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LostikPreview;
using System;
namespace BelvaRen;

internal sealed class TransferProgress : Control
{
    private double fraction;
    public TransferProgress()
    {
        AttachedToVisualTree += (_, _) => ThemeTone.Changed += InvalidateVisual;
        DetachedFromVisualTree += (_, _) => ThemeTone.Changed -= InvalidateVisual;
    }
    private static Bitmap Texture(string key) => ThemeTone.Chrome(RosterIcons.AssetUri(key), () => RosterIcons.Get(key));
    public void Set(double value) { fraction = Math.Clamp(value, 0, 1); InvalidateVisual(); }
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var rect = new Rect(Bounds.Size);
        context.DrawImage(Texture("transfer-progress-empty"), rect);
        if (fraction <= 0) return;
        // For example, a fraction of 0.25 on a bar 200 pixels wide clips the filled texture to 50
        // pixels.
        using var _ = context.PushClip(new Rect(0, 0, rect.Width * fraction, rect.Height));
        context.DrawImage(Texture("transfer-progress-filled"), rect);
    }
}
