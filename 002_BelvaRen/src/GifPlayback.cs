/*
 * Animates a GIF inside an Avalonia Image by decoding each frame with a SkiaSharp codec into one
 * WriteableBitmap that serves as the image source. Start accepts only decodable GIF data with 2 to
 * 360 frames and sides of 1 to 800 pixels, shows frame 0 and starts the timer; each tick decodes
 * the next frame and reschedules from that frame's duration. Dispose stops the timer and detaches
 * the bitmap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using System;
using System.IO;

namespace BelvaRen;

/// <summary>Plays animated GIFs frame by frame. Frame count and image
/// size are bounded so the work stays finite.</summary>
internal sealed class GifPlayback : IDisposable
{
    private readonly Image target; private readonly SKCodec codec;
    private readonly SKImageInfo info;
    private readonly DispatcherTimer timer = new();
    private readonly SKCodecFrameInfo[] frames; private readonly int repetitions;
    private int index, completed;
    public WriteableBitmap Bitmap { get; }

    private GifPlayback(Image target, SKCodec codec, SKCodecFrameInfo[] frames)
    {
        this.target = target; this.codec = codec; this.frames = frames;
        repetitions = codec.RepetitionCount;
        info = new SKImageInfo(codec.Info.Width, codec.Info.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul);
        Bitmap = new WriteableBitmap(
            new PixelSize(info.Width, info.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        timer.Tick += Tick;
    }

    internal static GifPlayback? Start(Image target, byte[] bytes)
    {
        if (!bytes.AsSpan().StartsWith("GIF8"u8)) return null;
        var stream = new MemoryStream(bytes, writable: false);
        var codec = SKCodec.Create(stream);
        if (codec is null) { stream.Dispose(); return null; }
        var frameInfo = codec.FrameInfo;
        if (frameInfo.Length is < 2 or > 360 ||
            codec.Info.Width is < 1 or > 800 || codec.Info.Height is < 1 or > 800)
        {
            codec.Dispose(); return null;
        }
        var playback = new GifPlayback(target, codec, frameInfo);
        if (!playback.Decode(0, -1)) { playback.Dispose(); return null; }
        target.Source = playback.Bitmap;
        playback.Schedule();
        return playback;
    }

    private bool Decode(int frame, int prior)
    {
        using var locked = Bitmap.Lock();
        return codec.GetPixels(info, locked.Address, locked.RowBytes,
            new SKCodecOptions(frame, prior)) == SKCodecResult.Success;
    }
    private void Schedule()
    {
        var ms = frames[index].Duration;
        // Durations of zero or less use 100 ms and short positive ones are raised to 20 ms, so 10
        // becomes 20.
        timer.Interval = TimeSpan.FromMilliseconds(ms > 0 ? Math.Max(20, ms) : 100);
        timer.Start();
    }
    private void Tick(object? sender, EventArgs args)
    {
        timer.Stop();
        // While the image is hidden or detached, or its window is minimized, nothing is decoded
        // and the current frame is simply rescheduled.
        if (!target.IsAttachedToVisualTree() || !target.IsEffectivelyVisible ||
            TopLevel.GetTopLevel(target) is Avalonia.Controls.Window window &&
            window.WindowState == WindowState.Minimized) { Schedule(); return; }
        var next = index + 1;
        if (next == frames.Length)
        {
            // A non-negative count N stops at the end of pass N+1: with 0 the GIF plays once, with
            // 2 it plays three times. Negative counts loop forever, and a stop leaves the last
            // frame shown.
            if (repetitions >= 0 && completed++ >= repetitions) return;
            next = 0;
        }
        var required = frames[next].RequiredFrame;
        // The bitmap already holds the current frame, so it is passed as the base only when moving
        // forward to a frame that depends on a frame at or before it, and only if the current
        // frame is not restore-previous. Otherwise -1 makes the codec build the frame itself, as
        // on the wrap to frame 0.
        int prior = next > index && required >= 0 && required <= index &&
            frames[index].DisposalMethod != SKCodecAnimationDisposalMethod.RestorePrevious
            ? index : -1;
        // On failure the current frame is redrawn and the timer is left stopped.
        if (!Decode(next, prior)) { Decode(index, -1); return; }
        index = next; target.InvalidateVisual(); Schedule();
    }
    public void Dispose()
    {
        timer.Stop(); timer.Tick -= Tick;
        if (ReferenceEquals(target.Source, Bitmap)) target.Source = null;
        Bitmap.Dispose(); codec.Dispose();
    }
}
