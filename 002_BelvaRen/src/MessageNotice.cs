/*
 * Shows a small borderless, always-on-top popup for an incoming message: a clickable card with
 * avatar, caption, sender, an optional excerpt and the local send time. Clicking closes the popup
 * and then runs the open callback. Escape or a six-second timer closes it without opening. Callers
 * place it with PlaceOn and may recolour the sender through SetPresence.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Globalization;

namespace BelvaRen;

internal sealed class MessageNotice : Window
{
    private static readonly IBrush OnlineInk = Ui.Brush("#027E02");
    private static readonly IBrush OfflineInk = Ui.Brush("#E13D3E");
    private static readonly IBrush SecondaryInk = Ui.Brush("#665A4D");
    /// <summary>
    /// Kept as a field so SetPresence can recolour the sender name after construction.
    /// </summary>
    private readonly TextBlock who;
    public MessageNotice(string sender, string excerpt, DateTimeOffset sentAt, Control avatar,
        Action open, string eventCaption = "Сообщение от")
    {
        // The height is 62 when the excerpt is blank or whitespace, and 86 when an excerpt row is
        // added under the heading.
        Ui.Apply(this, "Новое сообщение", 250, string.IsNullOrWhiteSpace(excerpt) ? 62 : 86);
        // Clears any minimum size so the small fixed size set above is not raised.
        MinWidth = MinHeight = 0;
        // Manual startup location lets the Position set by PlaceOn take effect.
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        CanResize = ShowInTaskbar = ShowActivated = false;
        Topmost = true;
        who = Ui.PixelText(sender, 12, true, SecondaryInk);
        who.TextTrimming = TextTrimming.CharacterEllipsis;
        var evName = Ui.PixelText(eventCaption, 10, false, SecondaryInk);
        var heading = new Grid { ColumnDefinitions = new ColumnDefinitions("16,*"), ColumnSpacing = 5 };
        Ui.Add(heading, RosterIcons.Picture("tray-unread", 16), 0, 0);
        Ui.Add(heading, new StackPanel { Children = { evName, who } }, 0, 1);
        var content = new StackPanel { Spacing = 3, Children = { heading } };
        if (!string.IsNullOrWhiteSpace(excerpt))
        {
            var body = Ui.Text(excerpt, 11, false, Ui.Brush("#302723"));
            Ui.AlignText(body);
            body.TextWrapping = TextWrapping.Wrap;
            body.TextTrimming = TextTrimming.WordEllipsis;
            // A long excerpt wraps and is cut at a word with an ellipsis after two lines, so it
            // fits the fixed height.
            body.MaxLines = 2;
            content.Children.Add(body);
        }
        // The time is formatted in local time with Russian month names whatever the user's
        // culture, as day, abbreviated month and 24-hour time.
        var time = sentAt.ToLocalTime().ToString("d MMM, HH:mm",
            CultureInfo.GetCultureInfo("ru-RU"));
        content.Children.Add(Ui.PixelText(time, 10, false, SecondaryInk));
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        Ui.Add(grid, avatar, 0, 0);
        Ui.Add(grid, content, 0, 1);
        var item = new Button
        {
            Content = grid,
            Padding = new Thickness(6, 5),
            Background = Ui.Brush("#FFF3D6"),
            BorderThickness = new Thickness(3, 1, 1, 1),
            BorderBrush = Ui.Brush("#8D6C88"),
            CornerRadius = new CornerRadius(3),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        DeskChrome.ButtonSurface(item, true);
        AutomationProperties.SetName(item, "Открыть диалог: " + sender);
        item.Click += (_, _) =>
        {
            Close();
            open();
        };
        Content = item;
        // The six seconds start counting only once the window opens, and closing by any path stops
        // the timer.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        timer.Tick += (_, _) => Close();
        Opened += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
        KeyDown += (_, key) =>
        {
            if (key.Key == Key.Escape) Close();
        };
    }

    /// <summary>
    /// Null means unknown presence and keeps the neutral colour; true and false pick the online and
    /// offline brushes.
    /// </summary>
    public void SetPresence(bool? online) => who.Foreground =
        online is null ? SecondaryInk : online.Value ? OnlineInk : OfflineInk;

    /// <summary>
    /// Places the popup 12 units in from the bottom-right of the working area of the anchor's
    /// screen, or of the primary screen, and does nothing if neither exists. The size is scaled to
    /// pixels and rounded up: at scaling 1.5, 250×86 gives Right − ceil(262×1.5) = Right − 393 and
    /// Bottom − 147.
    /// </summary>
    public void PlaceOn(Window anchor)
    {
        var screen = anchor.Screens.ScreenFromWindow(anchor) is { } current
            ? current
            : anchor.Screens.Primary;
        if (screen is null) return;
        Position = new PixelPoint(
            screen.WorkingArea.Right - (int)Math.Ceiling((Width + 12) * screen.Scaling),
            screen.WorkingArea.Bottom - (int)Math.Ceiling((Height + 12) * screen.Scaling));
    }
}
