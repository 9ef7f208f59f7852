/*
 * Spell-checks a TextBox draft on a pool thread and draws wavy underlines under the words it
 * flags. Each edit bumps a revision counter, clears the underlines and restarts a 300 ms debounce.
 * When the timer fires, CheckDraft takes a snapshot of the text and revision, runs CheckSpelling
 * on a pool thread, and applies the result only if neither has changed and the editor is still
 * attached. CheckSpelling groups the matched words by script and sends each group to that
 * language's COM checker. The Underlines adorner turns the collected character ranges into
 * positions in the editor's text layout each time it renders.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace BelvaRen;

// Underlines misspelled words with the Windows spell checker.
[SupportedOSPlatform("windows")]
internal sealed class ComposerSpelling {
  /// <summary>
  /// Links and @-handles match without entering either named group, so they are skipped. Cyrillic
  /// and Latin runs, which may be joined by hyphens or apostrophes, fill the ru and en groups; for
  /// example, "don't-stop" is one en match.
  /// </summary>
  private static readonly Regex Words = new(@"(?:https?://|www\.)\S+|@[\w]+|(?<ru>[\p{IsCyrillic}]+(?:[-’'][\p{IsCyrillic}]+)*)|(?<en>[a-z]+(?:[-’'][a-z]+)*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  private static readonly Guid FactoryId = new("7AB36653-1796-484B-BDFA-E74F1DB7C1DC");

  private readonly TextBox editor;
  private readonly Underlines underlines;
  private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
  /// <summary>
  /// A check that is still running compares this against its snapshot to discard stale results.
  /// </summary>
  private int revision;

  public ComposerSpelling(TextBox editor) {
    this.editor = editor;
    underlines = new Underlines(editor) { IsHitTestVisible = false };

    debounce.Tick += (_, _) => CheckDraft();
    editor.TextChanged += (_, _) => Schedule();
    // Layout and scroll changes move the text without changing the ranges, so only a redraw is
    // needed.
    editor.LayoutUpdated += (_, _) => underlines.InvalidateVisual();
    editor.AddHandler(ScrollViewer.ScrollChangedEvent, (_, _) => underlines.InvalidateVisual(), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: false);
    editor.AttachedToVisualTree += (_, _) => {
      AdornerLayer.SetAdorner(editor, underlines);
      Schedule();
    };
    editor.DetachedFromVisualTree += (_, _) => {
      // Bumping the revision makes a check still in flight drop its result when it returns.
      revision++;
      debounce.Stop();
      AdornerLayer.SetAdorner(editor, null);
    };
  }

  private void Schedule() {
    revision++;
    debounce.Stop();
    // Old ranges are cleared at once so underlines never sit at offsets that no longer fit the
    // edited text.
    underlines.Errors = [];
    underlines.InvalidateVisual();
    // Whitespace-only text or a detached editor starts no check, so the underlines stay empty.
    if (editor.IsAttachedToVisualTree() && !string.IsNullOrWhiteSpace(editor.Text)) {
      debounce.Start();
    }
  }

  private async Task CheckDraft() {
    // The timer is stopped so that one debounce period runs at most one check until Schedule
    // starts it again.
    debounce.Stop();
    var ticket = revision;
    var text = editor.Text ?? "";
    // CheckSpelling reads only the captured string and not the control, which lets it run off the
    // UI thread.
    var errors = await Task.Run(() => CheckSpelling(text));
    // A newer revision or changed text means the result describes an outdated draft.
    if (ticket != revision || editor.Text != text || !editor.IsAttachedToVisualTree()) {
      return;
    }
    underlines.Errors = errors;
    underlines.InvalidateVisual();
  }

  // Each run contains only its word; gaps stay whitespace so indices keep their place.
  private static List<(int Start, int Length)> CheckSpelling(string text) {
    var errors = new List<(int, int)>();
    var matches = Words.Matches(text);
    if (matches.Count == 0) {
      return errors;
    }

    // Don't reference ComSpWord.SpellCheckerFactory: the C# compiler synthesizes a
    // direct CreateInstance call for ComImport class types — in trimmed apps (the Linux
    // build) that resolves to an assembly the trimmer does not root and throws.
    object? instance = null;
    try {
      instance = Activator.CreateInstance(Type.GetTypeFromCLSID(FactoryId)!);
      if (instance is not ISpellCheckerFactory factory) {
        return errors;
      }

      (string Tag, string Group)[] languages = [("ru-RU", "ru"), ("en-US", "en")];
      foreach (var (tag, group) in languages) {
        var words = matches.Where(word => word.Groups[group].Success).ToArray();
        // A language is skipped when no word uses its script, when IsSupported returns a failing
        // HRESULT, or when the language is not supported.
        if (words.Length == 0 || factory.IsSupported(tag, out var supported) < 0 || !supported) {
          continue;
        }
        // For "Hi мир" the en pass sends "Hi" followed by four spaces and the ru pass sends "
        // мир", so offsets from either checker point into the original draft.
        var data = new string(' ', text.Length).ToCharArray();
        foreach (var word in words) {
          word.ValueSpan.CopyTo(data.AsSpan(word.Index));
        }
        if (factory.CreateSpellChecker(tag, out var checker) >= 0 && checker is not null) {
          try {
            AddErrors(checker, new string(data), errors);
          } finally {
            // The checker is released in finally so that an exception inside AddErrors doesn't
            // leak it.
            Marshal.ReleaseComObject(checker);
          }
        }
      }
    } catch (COMException) {
      // Unavailable spell check must not disturb draft preservation.
    } finally {
      if (instance is not null) {
        Marshal.ReleaseComObject(instance);
      }
    }
    return errors;
  }

  private static void AddErrors(ISpellChecker checker, string text, List<(int, int)> errors) {
    if (checker.Check(text, out var enumerator) < 0 || enumerator is null) {
      return;
    }
    try {
      // Next returns 0 while another error is available, and any other code ends the loop.
      while (enumerator.Next(out var error) == 0 && error is not null) {
        try {
          // Only action codes 1 and 2 are kept. The bounds test rejects ranges outside the string:
          // with length 10, start 8 and length 3, the range fails because 3 > 10 - 8.
          if (error.GetAction(out var action) == 0
            && action is 1 or 2
            && error.GetStart(out var start) == 0
            && error.GetLength(out var length) == 0
            && start < (uint)text.Length
            && length > 0 && length <= (uint)text.Length - start) {
            errors.Add(((int)start, (int)length));
          }
        } finally {
          Marshal.ReleaseComObject(error);
        }
      }
    } finally {
      Marshal.ReleaseComObject(enumerator);
    }
  }

  private sealed class Underlines : Control {
    private static readonly Pen Line = new(new SolidColorBrush(Color.Parse("#c62536"), 1), 1);
    private readonly TextBox editor;

    public Underlines(TextBox editor) {
      this.editor = editor;
      Errors = [];
    }

    public IReadOnlyList<(int Start, int Length)> Errors { get; set; }

    public override void Render(DrawingContext context) {
      if (Errors.Count == 0) {
        return;
      }
      // Positions come from the TextPresenter's layout and are shifted by its offset inside the
      // editor, where the adorner draws.
      var presenter = editor.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
      if (presenter is null || presenter.TranslatePoint(default, editor) is not { } origin) {
        return;
      }
      // The clip keeps underlines for text scrolled out of view from being drawn outside the
      // adorner's bounds.
      using var _ = context.PushClip(new Rect(Bounds.Size));
      var layout = presenter.TextLayout;
      foreach (var (start, length) in Errors) {
        // A range that wraps yields several rectangles, one per line, and each gets its own
        // underline.
        foreach (var rect in layout.HitTestTextRange(start, length)) {
          var left = origin.X + rect.X;
          var right = left + rect.Width;
          var y = origin.Y + rect.Bottom - 1.5;
          var wave = true;
          // The line zigzags in 2-px segments between y and y+1, so a 5-px word gets segments 0–2
          // down, 2–4 up and 4–5 down.
          while (left < right) {
            var next = Math.Min(left + 2, right);
            context.DrawLine(Line, new Point(left, y + (wave ? 0 : 1)), new Point(next, y + (wave ? 1 : 0)));
            left = next;
            wave = !wave;
          }
        }
      }
    }
  }

  // UiTools COM interfaces; SpellCheckerFactory GUID: 7AB36653-1796-484B-BDFA-E74F1DB7C1DC.
  [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface ISpellCheckerFactory {
    /// <summary>
    /// Although unused, this method is declared so that IsSupported and CreateSpellChecker fall in
    /// the right vtable slots, because the declaration order must follow the native interface.
    /// </summary>
    [PreserveSig] int GetSupportedLanguages(out nint languages);
    [PreserveSig] int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string language, [MarshalAs(UnmanagedType.Bool)] out bool supported);
    [PreserveSig] int CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string language, out ISpellChecker checker);
  }

  [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface ISpellChecker {
    [PreserveSig] int GetLanguageTag(out nint language);
    [PreserveSig] int Check([MarshalAs(UnmanagedType.LPWStr)] string text, out IEnumSpellingError errors);
  }

  [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IEnumSpellingError {
    [PreserveSig] int Next(out ISpellingError error);
  }

  [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface ISpellingError {
    /// <summary>
    /// PreserveSig returns raw HRESULTs, and the callers test them with &lt; 0 or == 0 instead of
    /// catching exceptions.
    /// </summary>
    [PreserveSig] int GetStart(out uint start);
    [PreserveSig] int GetLength(out uint length);
    [PreserveSig] int GetAction(out int action);
  }
}
