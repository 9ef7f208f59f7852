/*
 * Loads a tab-separated smile catalog from the SmileAssets folder beside the app once, in the
 * static constructor, and builds one case-insensitive regex matching links, @mentions and every
 * smile code or alias. Render walks message text with that regex, placing profile buttons for
 * mentions and images for smile codes inline, and emits the text between them as runs, optionally
 * styled from FormatSpan ranges. Show opens a picker of every decodable smile that passes the
 * chosen code back through a callback. Decode turns image files into bitmap frames with SkiaSharp
 * and caches the result per file path, and Draw wraps those frames in a sized Image.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using LostikPreview;

namespace BelvaRen;

internal static class SmileCatalog
{
    /// <summary>
    /// Code is the primary text form; File is a full path checked to lie inside the asset folder;
    /// Width and Height are display sizes from 1 to 128.
    /// </summary>
    private sealed record Smile(string Title, string Code, string File, int Width,
        int Height);

    private sealed record Frame(Bitmap Bitmap, int Milliseconds);

    /// <summary>
    /// Cycles through its frames on a UI-thread timer, giving each frame its own duration: with
    /// three frames the index runs 0, 1, 2, 0.
    /// </summary>
    private sealed class AnimatedImage : Image
    {
        private readonly Frame[] frames;
        private readonly DispatcherTimer timer = new();
        private int index;

        public AnimatedImage(Frame[] frames)
        {
            this.frames = frames;
            Source = frames[0].Bitmap;
            timer.Interval = TimeSpan.FromMilliseconds(frames[0].Milliseconds);
            timer.Tick += (_, _) =>
            {
                index = (index + 1) % frames.Length;
                Source = frames[index].Bitmap;
                timer.Interval = TimeSpan.FromMilliseconds(frames[index].Milliseconds);
            };
            // The timer runs only while the image is on screen, so detached images stop ticking.
            AttachedToVisualTree += (_, _) => timer.Start();
            DetachedFromVisualTree += (_, _) => timer.Stop();
        }
    }

    private static readonly string root = Path.Combine(AppContext.BaseDirectory,
        "SmileAssets");
    /// <summary>
    /// Case-insensitive and first-come: a code or alias already taken by an earlier row is not
    /// overwritten.
    /// </summary>
    private static readonly Dictionary<string, Smile> codes =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<Smile> smiles = [];
    /// <summary>
    /// Keyed by full file path and holding empty arrays for files that failed, so no file is
    /// decoded twice.
    /// </summary>
    private static readonly Dictionary<string, Frame[]> images = [];
    private static readonly Regex tokens;

    /// <summary>
    /// The link alternative comes first, so an @ inside a URL is consumed as part of the link; a
    /// mention is @ followed by a letter and 2 to 23 letters, digits or underscores, and the
    /// lookarounds reject e-mail-like text such as name@host and the truncated start of a longer
    /// handle.
    /// </summary>
    private const string LinksAndMentions =
        @"https?://[^\s]+|" +
        @"(?<![\p{L}\p{N}_.@])(?<mention>@[a-z][a-z0-9_]{2,23})(?![a-z0-9_])";

    static SmileCatalog()
    {
        // Columns are: 0 a key, 1 title, 2 code, 3 aliases separated by |, 4 width, 5 height, 6
        // file path relative to the asset folder; a missing catalog leaves the list empty.
        string index = Path.Combine(root, "catalog.tsv");
        foreach (string line in File.Exists(index)
                     ? File.ReadLines(index)
                     : Array.Empty<string>())
        {
            var parts = line.Split('\t');
            if (parts.Length < 7 || parts[2].Length == 0 ||
                !int.TryParse(parts[4], out int width) ||
                !int.TryParse(parts[5], out int height) ||
                width is < 1 or > 128 || height is < 1 or > 128)
            {
                continue;
            }
            // The resolved path must stay inside the asset folder, so a row pointing elsewhere,
            // such as through .., is skipped.
            string source = Path.GetFullPath(Path.Combine(root, parts[6]));
            if (!source.StartsWith(root + Path.DirectorySeparatorChar,
                    StringComparison.Ordinal) || !File.Exists(source))
            {
                continue;
            }
            var smile = new Smile(parts[1], parts[2], source, width, height);
            smiles.Add(smile);
            codes.TryAdd(smile.Code, smile);
            foreach (string alias in parts[3].Split('|',
                         StringSplitOptions.RemoveEmptyEntries))
            {
                codes.TryAdd(alias, smile);
            }
            if (parts[0] == "moon")
            {
                codes.TryAdd("(_!_)", smile);
            }
        }
        // Codes are ordered longest first because regex alternation takes the first alternative
        // that fits, so :)) is matched whole instead of as :) plus a leftover parenthesis.
        tokens = new Regex(codes.Count == 0
                ? LinksAndMentions
                : LinksAndMentions + "|" +
                  string.Join('|', codes.Keys.OrderByDescending(s => s.Length)
                      .Select(Regex.Escape)),
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// When format is given, its span texts laid end to end are expected to cover text; addText
    /// keeps spanStart and spanIndex between calls, which works because ranges are requested in
    /// increasing order.
    /// </summary>
    public static void Render(TextBlock block, string text, Action<string>? openProfile = null,
        FormatSpan[]? format = null)
    {
        int spanStart = 0, spanIndex = 0;
        void addText(int start, int end)
        {
            if (format is null)
            {
                block.Inlines!.Add(new Run(text[start..end]));
                return;
            }
            // Splits the range at span boundaries: with spans "ab" bold and "cdef", addText(1, 4)
            // emits "b" in bold, then advances to the second span and emits "cd".
            while (start < end)
            {
                while (spanStart + format[spanIndex].Text.Length <= start)
                {
                    spanStart += format[spanIndex++].Text.Length;
                }
                FormatSpan span = format[spanIndex];
                int spanEnd = Math.Min(end, spanStart + span.Text.Length);
                var run = new Run(text[start..spanEnd]);
                if (span.Bold)
                {
                    run.FontWeight = FontWeight.Bold;
                }
                if (span.Italic)
                {
                    run.FontStyle = FontStyle.Italic;
                }
                if (span.Color is { Length: > 0 } color)
                {
                    // The stored colour name must appear in MessageFormat.Colors, which supplies
                    // the hex value to paint.
                    var stored = MessageFormat.Colors.First(entry =>
                        entry.Name == span.Color);
                    run.Foreground = new SolidColorBrush(
                        Avalonia.Media.Color.Parse(stored.Hex));
                }
                block.Inlines!.Add(run);
                start = spanEnd;
            }
        }
        int cursor = 0;
        foreach (Match match in tokens.Matches(text))
        {
            Control preview;
            // Mentions become buttons only when a profile callback is given; otherwise they fall
            // through to the code lookup like any other match.
            if (openProfile is not null && match.Groups["mention"].Success)
            {
                var label = ChatPreview.LiveText(match.Value, 12,
                    "#57365d", false);
                label.TextDecorations = TextDecorations.Underline;
                var button = new Button
                {
                    Content = label,
                    Padding = new Thickness(0),
                    MinHeight = 0,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                DeskChrome.ButtonSurface(button, true);
                AutomationProperties.SetName(button, "Анкета " + match.Value);
                string handle = match.Value[1..];
                button.Click += (_, _) => openProfile(handle);
                preview = button;
            }
            else if (!codes.TryGetValue(match.Value, out var smile))
            {
                // Links and unmatched mentions are skipped here, so they stay as plain text later,
                // while smile codes inside a URL are never replaced.
                continue;
            }
            else
            {
                Frame[]? frames = Decode(smile);
                if (frames is not { Length: > 0 })
                {
                    // A smile whose image could not be decoded stays as its text code.
                    continue;
                }
                preview = Draw(smile, frames, true);
            }
            if (match.Index > cursor)
            {
                addText(cursor, match.Index);
            }
            block.Inlines!.Add(new InlineUIContainer(preview));
            cursor = match.Index + match.Length;
        }
        // When nothing was replaced and no formatting applies, the plain Text property is set
        // instead of building inlines.
        if (cursor == 0 && format is null)
        {
            block.Text = text;
        }
        else if (cursor < text.Length)
        {
            addText(cursor, text.Length);
        }
    }

    public static void Show(Window owner, Action<string> insert)
    {
        var stack = new StackPanel { Margin = new Thickness(10), Spacing = 7 };
        var grid = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 40,
            ItemHeight = 34
        };
        foreach (var smile in smiles)
        {
            Frame[]? frames = Decode(smile);
            if (frames is not { Length: > 0 })
            {
                continue;
            }
            var button = Ui.Button(smile.Title, null);
            button.Padding = new Thickness(3);
            button.Content = Draw(smile, frames, false);
            ToolTip.SetTip(button, smile.Title + "  " + smile.Code);
            AutomationProperties.SetName(button, smile.Title);
            grid.Children.Add(button);
        }
        var dialog = new Window();
        DeskChrome.ApplyDialog(dialog, "Смайлы · Lostik", 410, 304 + 63, stack);
        if (grid.Children.Count == 0)
        {
            stack.Children.Add(Ui.Text("Каталог смайлов отсутствует.", 12));
        }
        else
        {
            // Click handlers are added in a second pass so they can close the dialog created after
            // the buttons; it repeats the first pass's skip test, which keeps index aligned with
            // the grid's buttons.
            int index = 0;
            foreach (var smile in smiles)
            {
                // Decode returns the cached array from the first pass here, so it is never null.
                if (Decode(smile)!.Length == 0)
                {
                    continue;
                }
                ((Button)grid.Children[index++]).Click += (_, _) =>
                {
                    dialog.Close();
                    insert(smile.Code);
                };
            }
            stack.Children.Add(new ScrollViewer
            {
                Content = grid,
                MaxHeight = 314
            });
        }
        dialog.ShowDialog(owner);
    }

    private static Image Draw(Smile smile, Frame[] frames, bool animated)
    {
        // Only multi-frame images asked to animate get a timer; the picker and still images show
        // the first frame.
        Image image = animated && frames.Length > 1
            ? new AnimatedImage(frames)
            : new Image { Source = frames[0].Bitmap };
        // Display size comes from the catalog row, not from the image file.
        image.Width = smile.Width;
        image.Height = smile.Height;
        image.Stretch = Stretch.Uniform;
        image.VerticalAlignment = VerticalAlignment.Center;
        RenderOptions.SetBitmapInterpolationMode(image,
            BitmapInterpolationMode.LowQuality);
        ToolTip.SetTip(image, smile.Title);
        AutomationProperties.SetName(image, smile.Title);
        return image;
    }

    private static Frame[]? Decode(Smile smile)
    {
        if (images.TryGetValue(smile.File, out var cached))
        {
            return cached;
        }
        var frames = new List<Frame>();
        try
        {
            using var codec = SKCodec.Create(smile.File);
            // Files the codec cannot open, or larger than 160 pixels on either side, produce no
            // frames.
            if (codec is not null &&
                codec.Info.Width <= 160 && codec.Info.Height <= 160)
            {
                var info = new SKImageInfo(codec.Info.Width, codec.Info.Height,
                    SKColorType.Bgra8888, SKAlphaType.Premul);
                SKCodecFrameInfo[] frameInfo = codec.FrameInfo;
                // At least one frame is attempted even when the codec reports none, and at most
                // 100 are decoded; decoding stops at the first frame that fails.
                for (int i = 0; i < Math.Clamp(codec.FrameCount, 1, 100); i++)
                {
                    using var bitmap = new SKBitmap(info);
                    bitmap.Erase(SKColors.Transparent);
                    if (codec.GetPixels(info, bitmap.GetPixels(),
                            new SKCodecOptions(i)) != SKCodecResult.Success)
                    {
                        break;
                    }
                    // Each frame is re-encoded as PNG so Avalonia's Bitmap can load it from a
                    // stream.
                    using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                    using var stream = encoded.AsStream();
                    frames.Add(new Frame(new Bitmap(stream),
                        i < frameInfo.Length ? Math.Max(40, frameInfo[i].Duration) : 100));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or
                                       ArgumentException or
                                       InvalidOperationException)
        {
        }
        // Whatever frames decoded before an error are cached, and an empty array is cached on
        // total failure, so callers test for length rather than null.
        return images[smile.File] = frames.ToArray();
    }

}
