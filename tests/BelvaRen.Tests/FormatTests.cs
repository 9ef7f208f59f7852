/*
 * Exercises MessageFormat, which keeps bold, italic and colour runs over a message body. Update
 * feeds it edited text so the runs shift with the edits. Apply sets attributes over a range and
 * reports whether it was accepted. Spans exports the runs, trimmed when asked, or null when all
 * the text is plain; Load restores them, and Matches checks that exported spans rebuild a body
 * exactly.
 */
using BelvaRen;

namespace BelvaRen.Tests;

/// <summary>The composer's formatting: spans follow edits, tile the body and refuse what doesn't fit.</summary>
public class FormatTests
{
    [Fact]
    public void SpansFollowEditsAndRoundTripThroughLoad()
    {
        var format = new MessageFormat();
        format.Update("hello world");
        Assert.Null(format.Spans(true));
        Assert.True(format.Apply(0, 5, true, null, null));
        Assert.True(format.IsBold(0, 5));
        // Index 5 is the space, which was not made bold.
        Assert.False(format.IsBold(0, 6));
        // Null leaves bold as it is, so the second word becomes italic and blue but not bold.
        Assert.True(format.Apply(6, 11, null, true, "blue"));
        // Typing inside the bold word keeps it bold; the trimmed spans tile the trimmed body.
        format.Update("helXlo world");
        format.Update("  helXlo world");
        format.Update("  helXlo world ");
        var sent = format.Spans(true)!;
        Assert.Equal("helXlo world", string.Concat(sent.Select(span => span.Text)));
        Assert.Equal([new FormatSpan("helXlo", Bold: true), new FormatSpan(" "), new FormatSpan("world", Italic: true, Color: "blue")], sent);
        Assert.True(MessageFormat.Matches("helXlo world", sent));

        var restored = new MessageFormat();
        restored.Load("helXlo world", sent);
        // The body has no outer spaces, so the trimmed and untrimmed exports agree.
        Assert.Equal(sent, restored.Spans(false));
        // Plain text again gives no spans at all.
        restored.Apply(0, 12, false, false, "");
        Assert.Null(restored.Spans(false));
    }

    [Fact]
    public void MatchesRefusesSpansThatDoNotTileTheBodyOrNameUnknownColours()
    {
        Assert.False(MessageFormat.Matches("abc", [new FormatSpan("ab")]));
        Assert.False(MessageFormat.Matches("abc", [new FormatSpan("b"), new FormatSpan("ac")]));
        Assert.False(MessageFormat.Matches("abc", [new FormatSpan("abc", Color: "pink")]));
        Assert.False(MessageFormat.Matches("abc", null));
        Assert.True(MessageFormat.Matches("abc", [new FormatSpan("a", Bold: true), new FormatSpan("bc", Color: "")]));
    }

    [Fact]
    public void ApplyRefusesMoreThanSixtyFourSpans()
    {
        var format = new MessageFormat();
        format.Update(new string('x', 200));
        // Worked count: 32 bold pairs at 0–1, 4–5 … 124–125, plus 31 plain gaps and the plain tail
        // from 126, make 64 spans.
        for (var i = 0; i < 32; i++) Assert.True(format.Apply(i * 4, i * 4 + 2, true, null, null));
        // Bolding index 130 would split the tail into three runs, 66 in all, so Apply refuses and
        // the count stays at 64.
        Assert.False(format.Apply(130, 131, true, null, null));
        Assert.Equal(64, format.Spans(false)!.Length);
    }
}
