/*
 * Jiggles a visible, normal-state window through a repeating five-offset cycle, twenty steps 45 ms
 * apart, then returns it to its starting position. It stops early on cancellation or when the
 * window is hidden, changes state, or is moved by something else.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace BelvaRen;

internal static class WindowShake
{
    private static readonly PixelPoint[] motion = new PixelPoint[]
    {
        new(-4, 1),
        new(3, -2),
        new(-3, -1),
        new(4, 2),
        new(0, -2)
    };

    public static async Task Play(Window window, CancellationToken token)
    {
        if (!window.IsVisible || window.WindowState != WindowState.Normal) return;
        PixelPoint origin = window.Position;
        PixelPoint expected = origin;
        try
        {
            for (var step = 0; step < 20; step++)
            {
                // A position differing from the last one set means something else moved the
                // window, so the shake gives way instead of fighting it.
                if (token.IsCancellationRequested || !window.IsVisible ||
                    window.WindowState != WindowState.Normal || window.Position != expected)
                    return;
                // Step 7 uses motion[2] = (-3, -1): origin (100, 100) becomes (97, 99).
                var offset = motion[step % motion.Length];
                expected = new PixelPoint(origin.X + offset.X, origin.Y + offset.Y);
                window.Position = expected;
                await Task.Delay(45, token);
            }
        }
        finally
        {
            // Also runs when Task.Delay throws on cancellation, but restores only if the window
            // still sits where the shake last put it.
            if (window.IsVisible && window.WindowState == WindowState.Normal &&
                window.Position == expected)
                window.Position = origin;
        }
    }
}
