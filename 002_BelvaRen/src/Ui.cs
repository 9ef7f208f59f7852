/*
 * Supplies the shared look of the windows: a fixed palette of brushes, application theme setup,
 * and small factories for text, buttons, inputs, wells, rows, headers and window defaults.
 * ArchiveWindow is a dialog that browses or searches one conversation and builds its controls with
 * those factories. Its search, reset and earlier actions all go through one Load method, which
 * asks the api when online or filters cached messages when offline. Loaded lines sit in one list
 * kept ascending by sequence, and RenderLines redraws that list in full. A cancellation source
 * linked to the caller's token is cancelled when the window closes, so late results are dropped.
 */
namespace BelvaRen;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Simple;
using LostikPreview;

/// <summary>Shared office palette and tiny factories.</summary>
internal static class Ui
{
    /// <summary>
    /// The family is resolved from an avares resource in the BelvaRen assembly, so the font file
    /// must be bundled under Fonts there.
    /// </summary>
    public static readonly FontFamily Font = new("avares://BelvaRen/Fonts#Tahoma");
    /// <summary>
    /// The palette brushes are created once, when the type is first used, and each control that
    /// asks for a colour gets these same instances.
    /// </summary>
    public static readonly IBrush Ink = Brush("#261e2b");
    public static readonly IBrush Muted = Brush("#695e6e");
    public static readonly IBrush Link = Brush("#60345e");
    public static readonly IBrush Edge = Brush("#c2b5c8");
    public static readonly IBrush Panel = Brush("#f5f0f7");
    public static readonly IBrush Lilac = Brush("#e8dcec");
    public static readonly IBrush Plum = Brush("#583854");
    public static readonly IBrush Paper = Brushes.White;

    /// <summary>
    /// Sets the light variant, adds SimpleTheme, then writes three accent keys into application
    /// resources with lilac shades; on Windows the tray menu gets its own styling as well.
    /// </summary>
    public static void AddTheme(Application app)
    {
        app.RequestedThemeVariant = ThemeVariant.Light;
        app.Styles.Add(new SimpleTheme());
        app.Resources["ThemeAccentBrush4"] = Brush("#eadff1");
        app.Resources["ThemeAccentBrush3"] = Brush("#dfd1e8");
        app.Resources["ThemeAccentBrush2"] = Brush("#d2c0df");
        if (OperatingSystem.IsWindows())
        {
            TrayStatusMenu.StyleWindowsMenu(app);
        }
    }
    /// <summary>
    /// Hex strings are turned into brushes by ThemeTone, which every colour in this file passes
    /// through.
    /// </summary>
    public static IBrush Brush(string color) => ThemeTone.Brush(color);
    /// <summary>Runs a change on an object and hands the same object back, for use inside expressions.</summary>
    public static T With<T>(this T item, Action<T> change)
    {
        change(item);
        return item;
    }

    /// <summary>
    /// Unlike PixelText, this sets no FontFamily and no pixel alignment, so it inherits the font
    /// from its container.
    /// </summary>
    public static TextBlock Text(string text, double size = 12, bool bold = false, IBrush? color = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
        Foreground = color ?? Ink,
    };

    /// <summary>
    /// Returns an OutlineLabel through the TextBlock type, so callers can treat it as a plain text
    /// block; AlignText then snaps it to whole pixels.
    /// </summary>
    public static TextBlock PixelText(string text, double size = 12, bool bold = false,
        IBrush? color = null)
    {
        var label = new OutlineLabel
        {
            Text = text, FontFamily = Font, FontSize = size,
            FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            Foreground = color ?? Ink,
        };
        AlignText(label);
        return label;
    }

    /// <summary>
    /// Overrides SimpleTheme keys only in this control's resources, so just the scroll bars inside
    /// it get these shades, a 14 px track and an 11 px thumb.
    /// </summary>
    public static void StyleScrollBar(Avalonia.Controls.Control control)
    {
        control.Resources["ThemeControlMidBrush"] = Brush("#f4f0f7");
        control.Resources["ThemeControlMidHighBrush"] = Brush("#d0c4da");
        control.Resources["ThemeControlHighBrush"] = Brush("#baabc8");
        control.Resources["ThemeControlVeryHighBrush"] = Brush("#a797b7");
        control.Resources["ThemeForegroundLowBrush"] = Brush("#776a80");
        control.Resources["ScrollBarThickness"] = 14d;
        control.Resources["ScrollBarThumbThickness"] = 11d;
    }

    /// <summary>
    /// Layout rounding, an aligned baseline and strong hinting keep small text on whole pixels
    /// instead of smearing it across two.
    /// </summary>
    public static void AlignText(Avalonia.Controls.Control control)
    {
        control.UseLayoutRounding = true;
        Avalonia.Media.TextOptions.SetTextRenderingMode(control, TextRenderingMode.Antialias);
        Avalonia.Media.TextOptions.SetBaselinePixelAlignment(control, BaselinePixelAlignment.Aligned);
        Avalonia.Media.TextOptions.SetTextHintingMode(control, TextHintingMode.Strong);
    }

    public static Button Button(string label, Action? clicked = null)
    {
        Button button = new()
        {
            Content = label,
            Padding = new Thickness(9, 4),
            MinHeight = 25,
            FontSize = 12,
            FontFamily = Font,
            Background = Lilac,
            Foreground = Ink,
            BorderThickness = new Thickness(1),
            BorderBrush = Edge,
            CornerRadius = new CornerRadius(2),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        // Runs after the initializer, so anything ButtonSurface sets replaces the values above;
        // with no callback, no click handler is attached.
        DeskChrome.ButtonSurface(button, false);
        if (clicked != null) button.Click += (_, _) => clicked();
        return button;
    }

    public static TextBox Input(string placeholder)
    {
        TextBox input = new()
        {
            PlaceholderText = placeholder,
            FontFamily = Font,
            FontSize = 12,
            MinHeight = 25,
            Padding = new Thickness(5, 3),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Paper,
            Foreground = Ink,
            BorderThickness = new Thickness(1),
            BorderBrush = Edge,
            CornerRadius = new CornerRadius(1),
        };
        AlignText(input);
        return input;
    }

    /// <summary>
    /// Padding is applied equally on all sides, and the background falls back to white Paper.
    /// </summary>
    public static Border Well(Control child, IBrush? background = null, double padding = 0) => new()
    {
        Child = child,
        Background = background ?? Paper,
        BorderThickness = new Thickness(1),
        BorderBrush = Edge,
        Padding = new Thickness(padding),
    };

    /// <summary>
    /// Each child's VerticalAlignment is overwritten with Center, discarding any value the caller
    /// set.
    /// </summary>
    public static StackPanel Row(params Control[] items)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 5 };
        foreach (Control item in items)
        {
            item.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(item);
        }
        return row;
    }

    /// <summary>
    /// Row and column are attached before the child joins the grid; callers here invoke it as a
    /// plain static call, passing the row before the column.
    /// </summary>
    public static void Add(this Grid grid, Control child, int row = 0, int column = 0)
    {
        Grid.SetRow(child, row);
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    /// <summary>
    /// The detail line appears only for a non-empty string; the background fades vertically from
    /// near-white to lilac, with a border on the bottom edge only.
    /// </summary>
    public static Border Header(string title, string detail = "")
    {
        StackPanel content = new() { Spacing = 2 };
        content.Children.Add(Text(title, 14, true, Ink));
        if (detail.Length > 0) content.Children.Add(Text(detail, 11, false, Link));
        return new Border
        {
            Child = content, Padding = new Thickness(10, 7),
            BorderBrush = Edge, BorderThickness = new Thickness(0, 0, 0, 1),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    ThemeTone.Stop("#fffafc", 0),
                    ThemeTone.Stop("#ddcbe7", 1),
                },
            },
        };
    }

    public static void Apply(Window window, string title, int width, int height)
    {
        window.Title = title;
        window.Width = width;
        window.Height = height;
        // Minimums are capped at the requested size, e.g. 510×430 gives 300×345 while 250×200
        // gives 250×200, so a minimum never exceeds the starting size.
        window.MinWidth = Math.Min(width, 300);
        window.MinHeight = Math.Min(height, 345);
        window.FontFamily = Font;
        window.FontSize = 12;
        window.UseLayoutRounding = true;
        window.Foreground = Ink;
        window.Background = Panel;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>
    /// Arms are tried in order: an ApiError shows its hint, argument errors show their raw message,
    /// SQLite errors a local-save message, and anything else a generic retry text.
    /// </summary>
    public static string Error(Exception error) => error switch
    {
        ApiError api => api.Hint,
        ArgumentException argument => argument.Message,
        Microsoft.Data.Sqlite.SqliteException => "Не удалось сохранить данные на этом компьютере.",
        _ => "Связь с Lostik прервалась. Попробуйте ещё раз.",
    };
}

/// <summary>A searchable archive of one conversation.</summary>
internal sealed class ArchiveWindow : Window
{
    /// <summary>
    /// One shape for history, search and cached messages, so rendering does not care which source
    /// filled it; Sequence decides the order.
    /// </summary>
    private sealed record ArchiveLine(long Sequence, string Author, string Body, DateTimeOffset When);

    private readonly TormebexApi api;
    private readonly Conversation conversation;
    /// <summary>
    /// online is asked at the start of each Load to pick the source; cached supplies the already
    /// downloaded messages used offline.
    /// </summary>
    private readonly Func<bool> online;
    private readonly Func<Message[]> cached;
    /// <summary>
    /// Cancelled either by the caller's token or by closing the window.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource lifetime;
    private readonly TextBox query = Ui.Input("Слово или фраза");
    private readonly TextBlock status = Ui.PixelText("", 11, false, Ui.Muted);
    private readonly StackPanel rows = new();
    private readonly ScrollViewer scroll;
    /// <summary>
    /// Kept ascending by Sequence, so messages[0] is the oldest loaded line and serves as the
    /// cursor for earlier pages.
    /// </summary>
    private readonly List<ArchiveLine> messages = [];
    private readonly Button search = RosterIcons.EnamelButton("Найти", 66);
    private readonly Button clear = RosterIcons.DialogAction("Сбросить", 77);
    private readonly Button earlier = RosterIcons.DialogAction("Раньше", 83);
    /// <summary>
    /// The term of the last successful load; earlier reuses it, so paging stays on the same search
    /// even if the box text has since changed.
    /// </summary>
    private string term = "";
    private bool loading;
    private bool hasMore;

    public ArchiveWindow(TormebexApi api, Conversation conversation,
        System.Threading.CancellationToken token, Func<bool> online, Func<Message[]> cached)
    {
        this.api = api;
        this.conversation = conversation;
        this.online = online;
        this.cached = cached;
        lifetime = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
        // Cancel comes before Dispose, so a load still awaiting sees the cancelled token and
        // leaves the controls alone.
        Closed += (_, _) =>
        {
            lifetime.Cancel();
            lifetime.Dispose();
        };
        scroll = new ScrollViewer
        {
            Content = rows,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        query.Height = 24;
        Ui.AlignText(query);
        query.KeyDown += (_, keys) =>
        {
            if (keys.Key != Avalonia.Input.Key.Enter) return;
            // Marking Enter handled stops it from being processed further; Load catches its own
            // errors, so the task can be discarded.
            keys.Handled = true;
            _ = Load(query.Text?.Trim() ?? "");
        };
        search.Click += (_, _) => Load(query.Text?.Trim() ?? "");
        // Reset empties the box, reloads the newest history page and returns focus to the box.
        clear.Click += (_, _) => { query.Clear(); Load(""); query.Focus(); };
        // Passes the committed term, not the box text, so the older page continues the shown
        // result set.
        earlier.Click += (_, _) => Load(term, true);

        Grid controls = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 6,
        };
        Ui.Add(controls, query, 0, 0);
        Ui.Add(controls, search, 0, 1);
        Ui.Add(controls, clear, 0, 2);

        Button close = RosterIcons.DialogAction("Закрыть", 83);
        // IsCancel lets Escape close the dialog.
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        status.VerticalAlignment = VerticalAlignment.Center;
        Grid footer = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
        };
        Ui.Add(footer, earlier, 0, 0);
        Ui.Add(footer, status, 0, 1);
        Ui.Add(footer, close, 0, 2);

        Grid layout = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(8),
            RowSpacing = 7,
        };
        Ui.Add(layout, controls, 0, 0);
        Ui.Add(layout, Ui.Well(scroll, Brushes.White, 1), 1, 0);
        Ui.Add(layout, footer, 2, 0);
        DeskChrome.ApplyDialog(this, "Архив · " + conversation.Name, 510, 430, layout, null, true);
        // Runs before any load, so earlier starts disabled because hasMore is still false.
        UpdateActions();
        // The first load waits for Opened, so status and rows already exist on screen when it
        // runs.
        Opened += async (_, _) => await Load("");
    }

    private async System.Threading.Tasks.Task Load(string nextTerm, bool older = false)
    {
        // Parsed as loading || (older && !hasMore): overlapping loads are refused, and so are
        // older requests when nothing is left.
        if (loading || older && !hasMore) return;
        // The token is captured before any await, so the checks below still work after the source
        // is disposed.
        var token = lifetime.Token;
        loading = true;
        UpdateActions();
        status.Text = nextTerm == "" ? "Загрузка переписки…" : "Поиск…";
        // A fresh load sends 0; an older load sends the oldest loaded sequence. hasMore only
        // becomes true after a page that added lines, so messages[0] exists here.
        long between = older ? messages[0].Sequence : 0;
        try
        {
            bool local = !online();
            List<ArchiveLine> pageLines;
            bool more;
            if (local)
            {
                // An empty term keeps every cached message, hidden and deleted ones included; a
                // term drops those and matches Body case-insensitively, while VisibleText is what
                // gets shown.
                pageLines = cached().Where(entry => nextTerm.Length == 0 || !entry.Hidden && !entry.Deleted &&
                        entry.Body.Contains(nextTerm, StringComparison.CurrentCultureIgnoreCase))
                    .Select(entry => new ArchiveLine(entry.Sequence, entry.SenderNickname, entry.VisibleText,
                        entry.CreatedAt)).ToList();
                // Offline results always replace the list and leave earlier disabled.
                older = false;
                more = false;
            }
            else if (nextTerm == "")
            {
                HistoryPage page = await api.History(conversation.Id, between, token);
                pageLines = page.Items.Select(entry => new ArchiveLine(
                    entry.Sequence, entry.SenderNickname, entry.VisibleText, entry.CreatedAt)).ToList();
                more = page.HasMore;
            }
            else
            {
                SearchResults result = await api.SearchMessages(conversation.Id, nextTerm, between, token);
                // Search hits are shown with Body, whereas history pages use VisibleText.
                pageLines = result.Items.Select(entry => new ArchiveLine(
                    entry.Sequence, entry.SenderNickname, entry.Body, entry.CreatedAt)).ToList();
                more = result.HasMore;
            }
            // Results that arrive after the window closed are dropped.
            if (token.IsCancellationRequested) return;
            // The term is committed only on success, so a failed search leaves paging on the
            // previous term.
            term = nextTerm;
            if (!older) messages.Clear();
            // Sorted before insertion so the list stays ascending: holding 50..60 and prepending
            // an older page 40..49 gives 40..60.
            messages.InsertRange(0, pageLines.OrderBy(entry => entry.Sequence));
            // An empty page turns hasMore off even if the server reports more, so earlier cannot
            // repeat an empty request.
            hasMore = more && pageLines.Count != 0;
            RenderLines(older);
            // Offline it reports empty or offline history; online it reports an empty
            // conversation, no matches, the plain caption, or the count of all loaded matches,
            // earlier pages included.
            status.Text = local ? messages.Count == 0
                    ? "В загруженной истории ничего нет."
                    : "Загруженная история · офлайн"
                : messages.Count == 0
                    ? term == "" ? "Переписка пока пуста." : "Совпадений нет."
                    : term == "" ? "Переписка" : $"Совпадений показано: {messages.Count}";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception error)
        {
            // A failure shows the mapped text from Ui.Error, unless the window has already closed.
            if (!token.IsCancellationRequested) status.Text = Ui.Error(error);
        }
        finally
        {
            // loading is cleared even after cancellation, but the buttons are left untouched once
            // the window is closed.
            loading = false;
            if (!token.IsCancellationRequested) UpdateActions();
        }
    }

    private void UpdateActions()
    {
        // Search and reset are disabled during a load; earlier also needs hasMore.
        search.IsEnabled = clear.IsEnabled = !loading;
        earlier.IsEnabled = !loading && hasMore;
    }

    private void RenderLines(bool older)
    {
        // The distance from the current offset to the end of the content; keeping it lets
        // prepended rows appear above without moving the view.
        double distance = scroll.Extent.Height - scroll.Offset.Y;
        rows.Children.Clear();
        DateOnly? currentDate = null;
        foreach (ArchiveLine line in messages)
        {
            // Times are shown in local time, and a ru-RU date header starts whenever a line's
            // local day differs from the previous line's.
            DateTimeOffset when = line.When.ToLocalTime();
            DateOnly date = DateOnly.FromDateTime(when.DateTime);
            if (currentDate != date)
            {
                currentDate = date;
                rows.Children.Add(new Border
                {
                    Background = DeskChrome.Enamel("#fbf7fd", "#f0e8f6", "#e3d8ec"),
                    BorderBrush = Ui.Edge,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(7, 3), 
                    Child = Ui.PixelText(when.ToString("dd MMMM yyyy",
                        System.Globalization.CultureInfo.GetCultureInfo("ru-RU")), 11, true, Ui.Link),
                });
            }
            TextBlock stamp = Ui.PixelText(when.ToString("HH:mm"), 11, false, Ui.Muted);
            TextBlock author = Ui.PixelText(line.Author, 11, true, Ui.Link);
            // The author sits in the star column, so a long name is cut with an ellipsis while the
            // Auto time column keeps its width.
            author.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            Grid heading = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8,
            };
            Ui.Add(heading, author, 0, 0);
            Ui.Add(heading, stamp, 0, 1);
            // A selectable block, so users can copy message text.
            Avalonia.Controls.SelectableTextBlock body = new()
            {
                Text = line.Body, FontFamily = Ui.Font, FontSize = 12,
                Foreground = Ui.Ink, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
            rows.Children.Add(new Border
            {
                BorderBrush = Ui.Brush("#eee6f2"), BorderThickness = new Thickness(0,0,0,1), Padding = new Thickness(7,5),Child = new StackPanel
                {
                    Spacing = 2, Children = { heading, body },
                },
            });
        }
        // Forces a layout pass so Extent includes the new rows. Example: extent 1000 at offset 600
        // gives distance 400; after an older page the extent is 1600, so the offset becomes 1200.
        // A fresh load scrolls to the newest line at the bottom.
        UpdateLayout();
        scroll.Offset = new Vector(0, older ? Math.Max(0, scroll.Extent.Height - distance) : scroll.Extent.Height);
    }
}
