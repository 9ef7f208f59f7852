/*
 * Starts Avalonia with software rendering on Windows and X11 and shows a fixed 577×492 borderless
 * window that holds ChatPreview inside a scaling wrapper. When it is started with "--capture
 * <dir>", the window renders at scale 1.0 and 1.5, with the menu hidden and then shown. Each of
 * the four states is saved as a PNG, and the app then exits with code 0, or with code 1 on any
 * exception. LostikIcons maps brand icons to asset names and caches their bitmaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Themes.Simple;
using Avalonia.Threading;

namespace LostikPreview;

/// <summary>
/// A tab's display flags, with callbacks for selecting and closing it.
/// </summary>
internal sealed record LiveTab(string Name, bool Selected, bool Typing, bool Unread, Action Select, Action Close);

internal static class LostikIcons
{
    private static readonly Dictionary<BrandIcon, Bitmap> cache = [];

    /// <summary>
    /// Only the five listed icons have assets; any other value throws.
    /// </summary>
    internal static string AssetName(BrandIcon icon) => icon switch
    {
        BrandIcon.Logo => "app-plum",
        BrandIcon.Online => "online-green",
        BrandIcon.Offline => "offline-red",
        BrandIcon.Connecting => "connecting-amber",
        BrandIcon.Unknown => "unknown-gray",
        _ => throw new ArgumentOutOfRangeException(nameof(icon)),
    };

    public static Bitmap Get(BrandIcon icon)
    {
        // Each icon is decoded once and then shared, including with Art.Get("online").
        if (cache.TryGetValue(icon, out var image)) return image;
        using var stream = AssetLoader.Open(new Uri($"avares://LostikPreview/Brand/{AssetName(icon)}.png"));
        return cache[icon] = new Bitmap(stream);
    }

    /// <summary>
    /// Every call returns a new Image around the shared bitmap. Stretch.None centres it at its own
    /// pixel size in the 16×16 box, and clicks pass through to the parent.
    /// </summary>
    public static Image Picture(BrandIcon icon) => new()
    {
        Source = Get(icon),
        Width = 16,
        Height = 16,
        Stretch = Stretch.None,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
    };
}

internal class Program : Application
{
    [STAThread]
    public static int Main(string[] args) => AppBuilder.Configure<Program>()
        .UsePlatformDetect()
        .With(new Win32PlatformOptions
        {
            RenderingMode = [Avalonia.Win32RenderingMode.Software],
        })
        .With(new X11PlatformOptions
        {
            RenderingMode = [Avalonia.X11RenderingMode.Software],
        })
        .StartWithClassicDesktopLifetime(args);

    public override void Initialize() => Styles.Add(new SimpleTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? [];
            // Capture mode needs exactly two arguments; the second is the output directory.
            var capture = args.Length == 2 && args[0] == "--capture";
            var win = new Window
            {
                Width = 577,
                Height = 492,
                CanResize = false,
                WindowDecorations = WindowDecorations.None,
                Title = "BelvaRen · Avalonia",
                Background = Brushes.Black,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };
            var view = new ChatPreview();
            // LayoutTransformControl scales layout as well as rendering, so the view reflows to
            // the enlarged window.
            var zoom = new LayoutTransformControl { Child = view };
            win.Content = zoom;
            desktop.MainWindow = win;

            if (capture) win.Opened += async (_, _) =>
            {
                try
                {
                    Directory.CreateDirectory(args[1]);
                    foreach (var scale in new[] { 1.0, 1.5 })
                    {
                        // 577 × 1.5 = 865.5 rounds away from zero to 866, while 492 × 1.5 = 738 is
                        // exact.
                        win.Width = Math.Round(577 * scale, MidpointRounding.AwayFromZero);
                        win.Height = 492 * scale;
                        zoom.LayoutTransform = new ScaleTransform(scale, scale);
                        foreach (var menu in new[] { false, true })
                        {
                            view.ShowMenu(menu);
                            // After the fixed wait, an empty Background-priority call returns only
                            // once pending higher-priority work, such as layout and rendering, has
                            // run.
                            await Task.Delay(470);
                            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                            var name = menu ? "menu" : "chat";
                            // Names such as "chat-100.png" or "menu-150.png".
                            var path = Path.Combine(args[1], $"{name}-{(int)(scale * 100)}.png");
                            WindowShot.Save(win, path);
                            Console.WriteLine($"Captured {path}, client {win.ClientSize}, render scale {win.RenderScaling}");
                        }
                    }
                    desktop.Shutdown();
                }
                catch (Exception error)
                {
                    Console.Error.WriteLine(error);
                    desktop.Shutdown(1);
                }
            };
        }
        // The base call runs after MainWindow is set, whether or not capture mode is on.
        base.OnFrameworkInitializationCompleted();
    }
}
