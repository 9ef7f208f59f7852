using System.Text.Json;

namespace BelvaRen;

/// <summary>
/// The composer's formatting: one style per character of the composer text, kept in step with
/// edits and turned into the format_v1 spans that tile a message body.
/// </summary>
internal sealed class MessageFormat
{
    private readonly record struct Style(bool Bold, bool Italic, string? Color);

    /// <summary>A message carries at most this many spans.</summary>
    public const int MaxSpans = 64;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>Colour keys as they go over the wire, with their menu label and preview colour.</summary>
    public static IEnumerable<(string Name, string Label, string Hex)> Colors { get; } =
    [
        ("red", "Красный", "#d80000"),
        ("orange", "Оранжевый", "#d86a00"),
        ("green", "Зелёный", "#16803a"),
        ("blue", "Синий", "#1f4fd0"),
        ("purple", "Фиолетовый", "#7c2a9c"),
        ("gray", "Серый", "#6e6e6e"),
    ];

    private string text = "";
    private List<Style> styles = [];

    /// <summary>Starts over from a stored body; spans that don't fit the body are dropped.</summary>
    public void Load(string body, FormatSpan[]? spans)
    {
        text = body;
        styles = [.. body.Select(_ => default(Style))];
        if (!Matches(body, spans)) return;
        var index = 0;
        foreach (var span in spans!)
            foreach (var _ in span.Text)
                styles[index++] = new Style(span.Bold, span.Italic, string.IsNullOrEmpty(span.Color) ? null : span.Color);
    }

    /// <summary>
    /// Follows an edit of the composer text: the unchanged start and end keep their styles, and
    /// typed characters take the style of the character before them.
    /// </summary>
    public void Update(string next)
    {
        if (next == text) return;
        var prefix = 0;
        while (prefix < text.Length && prefix < next.Length && text[prefix] == next[prefix]) prefix++;
        var suffix = 0;
        while (suffix < text.Length - prefix && suffix < next.Length - prefix
               && text[^(suffix + 1)] == next[^(suffix + 1)]) suffix++;
        var inherited = prefix > 0 ? styles[prefix - 1] : styles.Count > prefix ? styles[prefix] : default;
        styles.RemoveRange(prefix, text.Length - prefix - suffix);
        styles.InsertRange(prefix, Enumerable.Repeat(inherited, next.Length - prefix - suffix));
        text = next;
    }

    /// <summary>
    /// The spans of the current text, or null when nothing is formatted. For sending, the spans
    /// tile the trimmed text, as the body that goes out is trimmed.
    /// </summary>
    public FormatSpan[]? Spans(bool trimmed)
    {
        int start = 0, end = text.Length;
        if (trimmed)
        {
            while (start < end && char.IsWhiteSpace(text[start])) start++;
            while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        }
        if (!styles.Skip(start).Take(end - start).Any(style => style != default)) return null;
        return Runs(start, end);
    }

    public bool IsBold(int start, int end) => Range(start, end).All(style => style.Bold);

    public bool IsItalic(int start, int end) => Range(start, end).All(style => style.Italic);

    /// <summary>
    /// Sets bold, italic or colour (an empty colour is the default one) over [start, end); a null
    /// argument leaves that attribute alone. Refused, with nothing changed, when the message would
    /// need more than MaxSpans spans.
    /// </summary>
    public bool Apply(int start, int end, bool? bold, bool? italic, string? color)
    {
        start = Math.Clamp(start, 0, text.Length);
        end = Math.Clamp(end, start, text.Length);
        var previous = styles.ToList();
        for (var i = start; i < end; i++)
            styles[i] = new Style(bold ?? styles[i].Bold, italic ?? styles[i].Italic,
                color is null ? styles[i].Color : color.Length == 0 ? null : color);
        if (Runs(0, text.Length).Length <= MaxSpans) return true;
        styles = previous;
        return false;
    }

    /// <summary>
    /// True when the spans tile the body exactly, in order, and name only known colours.
    /// </summary>
    public static bool Matches(string? body, FormatSpan[]? spans) =>
        body is not null && spans is { Length: > 0 } && spans.All(span => span.Text is { Length: > 0 }
            && (string.IsNullOrEmpty(span.Color) || Colors.Any(entry => entry.Name == span.Color)))
        && string.Concat(spans.Select(span => span.Text)) == body;

    private IEnumerable<Style> Range(int start, int end)
    {
        start = Math.Clamp(start, 0, text.Length);
        end = Math.Clamp(end, start, text.Length);
        return end > start ? styles.Skip(start).Take(end - start) : [default];
    }

    private FormatSpan[] Runs(int start, int end)
    {
        List<FormatSpan> runs = [];
        for (var i = start; i < end;)
        {
            var style = styles[i];
            var next = i;
            while (next < end && styles[next] == style) next++;
            runs.Add(new FormatSpan(text[i..next], style.Bold, style.Italic, style.Color));
            i = next;
        }
        return [.. runs];
    }
}
