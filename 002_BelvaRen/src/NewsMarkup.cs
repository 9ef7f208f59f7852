/*
 * Turns a plain-text news body into Avalonia controls appended to the given StackPanel. Render
 * splits the body on blank lines and sorts each paragraph into a heading, a bullet list, a quote
 * or plain text. It then passes the paragraph text to Inline, which formats bold, italic and link
 * spans. Links go through Resolve, and any link it rejects stays as literal text. Caps on
 * paragraphs, matches and span lengths bound the work done for any body.
 */
namespace BelvaRen;

using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

/// SPEC: §7.7, §7.14 — text-only news markup; unknown markup is literal text.
internal static partial class NewsMarkup
{
    [GeneratedRegex(@"\n\s*\n", RegexOptions.CultureInvariant)] private static partial Regex Paragraphs();
    [GeneratedRegex(@"^#{1,3} ", RegexOptions.CultureInvariant)] private static partial Regex Heading();

    /// <summary>
    /// Group 1 is bold, group 2 italic, groups 3 and 4 a link's label and target. Bold comes first
    /// so "**x**" is not taken as italic around stray asterisks.
    /// </summary>
    [GeneratedRegex(@"\*\*([^*\n]{1,500})\*\*|\*([^*\n]{1,500})\*|\[([^\]\n]{1,200})\]\(([^)\s]{1,2048})\)", RegexOptions.CultureInvariant)]
    private static partial Regex InlinePattern();

    public static void Render(StackPanel article, string body, Uri? origin, Action<Uri> openLink)
    {
        // Converting CRLF to LF first means the blank-line split and the per-line prefix checks
        // only ever see "\n".
        var parts = Paragraphs().Split(body.Replace("\r\n", "\n"));
        for (var index = 0; index < Math.Min(parts.Length, 128); index++)
        {
            var paragraph = parts[index];
            // At index 127, if more parts remain, everything from there on is rejoined and shown
            // unformatted in one block. For example, with 200 parts, indices 0–126 are formatted
            // and 127–199 become the tail.
            if (index == 127 && parts.Length > 128)
            {
                var tail = Ui.PixelText(string.Join("\n\n", parts.Skip(index)), 12);
                tail.TextWrapping = TextWrapping.Wrap;
                article.Children.Add(tail);
                break;
            }
            // A body that starts with a blank line yields an empty first part, which is skipped.
            if (paragraph.Length == 0) continue;

            if (Heading().IsMatch(paragraph))
            {
                // Only the first marker is stripped. "#### x" does not match the one-to-three-hash
                // pattern and renders as plain text.
                article.Children.Add(Inline(Heading().Replace(paragraph, "", 1), origin, openLink, heading: true));
                continue;
            }

            var lines = paragraph.Split('\n');
            // Every line must start with "- ". One line without it makes the whole paragraph plain
            // text. The "- " prefix also makes line[2..] in range.
            if (lines.All(line => line.StartsWith("- ", StringComparison.Ordinal)))
            {
                var list = new StackPanel { Margin = new Thickness(10, 0, 0, 0), Spacing = 2 };
                foreach (var line in lines)
                {
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("12,*") };
                    Ui.Add(row, Ui.PixelText("•", 12), 0, 0);
                    Ui.Add(row, Inline(line[2..], origin, openLink), 0, 1);
                    list.Children.Add(row);
                }
                article.Children.Add(list);
                continue;
            }

            // The quote lines are rejoined with "\n" so line breaks survive inside one TextBlock.
            if (lines.All(line => line.StartsWith("> ", StringComparison.Ordinal)))
            {
                article.Children.Add(new Border
                {
                    Child = Inline(string.Join("\n", lines.Select(line => line[2..])), origin, openLink),
                    Background = Ui.Panel,
                    BorderBrush = Ui.Edge,
                    BorderThickness = new Thickness(2, 0, 0, 0),
                    Padding = new Thickness(8, 4)
                });
                continue;
            }
            article.Children.Add(Inline(paragraph, origin, openLink));
        }
    }

    private static TextBlock Inline(string text, Uri? origin, Action<Uri> openLink, bool heading = false)
    {
        var block = Ui.PixelText("", heading ? 14 : 12, bold: heading, color: heading ? Ui.Link : Ui.Ink);
        block.TextWrapping = TextWrapping.Wrap;
        var written = 0;
        foreach (var match in InlinePattern().Matches(text).Take(127))
        {
            // Any text between the previous match and this one is kept as a plain run.
            if (match.Index > written) block.Inlines.Add(new Avalonia.Controls.Documents.Run(text[written..match.Index]));
            if (match.Groups[1].Success)
            {
                block.Inlines.Add(new Avalonia.Controls.Documents.Run(match.Groups[1].Value) { FontWeight = FontWeight.Bold });
            }
            else if (match.Groups[2].Success)
            {
                block.Inlines.Add(new Avalonia.Controls.Documents.Run(match.Groups[2].Value) { FontStyle = FontStyle.Italic });
            }
            else
            {
                // If Resolve returns null, the else branch keeps the whole "[label](target)" as
                // literal text.
                var target = Resolve(origin, match.Groups[4].Value);
                if (target is not null)
                {
                    var link = Ui.PixelText(match.Groups[3].Value, 12, color: Ui.Link);
                    link.TextDecorations = TextDecorations.Underline;
                    var button = new Button
                    {
                        Content = link,
                        Padding = new Thickness(),
                        MinHeight = 0,
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(),
                        Cursor = new Cursor(StandardCursorType.Hand)
                    };
                    DeskChrome.ButtonSurface(button, preserveBackground: true);
                    ToolTip.SetTip(button, target.AbsoluteUri);
                    button.Click += (_, _) => openLink(target);
                    block.Inlines.Add(new Avalonia.Controls.Documents.InlineUIContainer(button));
                }
                else
                {
                    block.Inlines.Add(new Avalonia.Controls.Documents.Run(match.Value));
                }
            }
            // Advancing past the match keeps each character emitted exactly once.
            written = match.Index + match.Length;
        }
        if (written < text.Length) block.Inlines.Add(new Avalonia.Controls.Documents.Run(text[written..]));
        return block;
    }

    private static Uri? Resolve(Uri? origin, string raw)
    {
        // SPEC: §7.14 — control characters and backslashes may disguise a hostname.
        if (raw.Any(ch => ch <= ' ' || ch is '\\' or (char)127)) return null;
        // Single-slash paths and "#" fragments resolve against origin. "//host" is excluded
        // because it would switch hosts.
        if ((raw.StartsWith('/') && !raw.StartsWith("//", StringComparison.Ordinal)) || raw.StartsWith('#'))
            return Uri.TryCreate(origin, raw, out var relative) ? relative : null;
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri) &&
               uri.Scheme is "http" or "https" && uri.Host.Length > 0 && uri.UserInfo.Length == 0
            ? uri
            : null;
    }
}
