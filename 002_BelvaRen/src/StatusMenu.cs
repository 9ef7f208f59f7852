/*
 * Builds the status picker as a fixed-size popup above a toolbar button, with hand-placed rows of
 * icon plus label at preset vertical offsets on a canvas. The shared Rows table drives both the
 * flat entry list from MenuEntries and the buttons in Create, so its order and offsets must stay
 * in step with the separator positions used by each. Create wires the anchor so that each click
 * first re-evaluates which rows are enabled and then toggles the popup. Keyboard input is
 * intercepted on the canvas to move focus among enabled rows only. Find maps a saved status string
 * back to its choice.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace BelvaRen;

internal sealed record StatusChoice(string Label, string? Value, string Icon);

/// <summary>The status menu, drawn on a canvas instead of a stock dropdown list.</summary>
static class StatusMenu
{
    /// <summary>
    /// Width and Height include the one-pixel frame on each side; the inner canvas is two pixels
    /// smaller in both directions.
    /// </summary>
    internal const int Width = 151;
    internal const int Height = 300;
    static readonly StatusChoice Edit = new("Редактировать...", null, "edit");

    /// <summary>The menu rows: the top of each row, then its choice.</summary>
    static readonly (int Bottom, StatusChoice Choice)[] Rows =
    [
        (3, Edit),
        (45, new StatusChoice("Работаю", "Работаю", "work")),
        (66, new StatusChoice("Курю", "Курю", "smoke")),
        (87, new StatusChoice("Пью кофе", "Пью кофе", "coffee")),
        (108, new StatusChoice("Влюблен", "Влюблен", "love")),
        (129, new StatusChoice("Учусь", "Учусь", "study")),
        (171, new StatusChoice("Онлайн", "", "online")),
        (192, new StatusChoice("Готов поболтать", "Готов поболтать", "chat")),
        (213, new StatusChoice("Отошел", "Отошел", "away")),
        (234, new StatusChoice("Невидим", null, "invisible")),
        (255, new StatusChoice("Не беспокоить", "Не беспокоить", "dnd")),
        (276, new StatusChoice("Отключен", null, "offline"))
    ];

    /// <summary>The menu rows in order; a null entry stands for a separator.</summary>
    internal static IEnumerable<StatusChoice?> MenuEntries()
    {
        // The checks for 45 and 171 put separators before "Работаю" and "Онлайн", matching the
        // divider lines Create draws at 34 and 160; changing a row offset means updating both
        // places.
        foreach ((int rowBottom, StatusChoice choice) in Rows)
        {
            if (rowBottom is 45 or 171) yield return null;
            yield return choice;
        }
    }

    public static Bitmap? Icon(StatusChoice choice) => RosterIcons.Get("agent-status-" + choice.Icon);

    /// <summary>Two statuses may be saved with "ё"; the menu spells them with "е".</summary>
    public static StatusChoice? Find(string value)
    {
        // Matching ignores case after this normalisation. The "Онлайн" row's Value is the empty
        // string, so "" finds it, while the three rows with a null Value can never be returned,
        // and an unknown value yields null.
        if (value.Equals("Отошёл", StringComparison.OrdinalIgnoreCase)) value = "Отошел";
        if (value.Equals("Влюблён", StringComparison.OrdinalIgnoreCase)) value = "Влюблен";
        return Rows.Select(row => row.Choice).FirstOrDefault(item => string.Equals(item.Value, value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The row that opens the status-message editor.</summary>
    public static bool IsEditor(StatusChoice choice) => choice == Edit;

    /// <summary>The popup for a toolbar button. Keyboard-selectable, enabled checked before every opening.</summary>
    public static Popup Create(Button anchor, Func<StatusChoice, bool> enabled, Action<StatusChoice> select)
    {
        // The canvas is two pixels smaller than the frame so the one-pixel border fits inside the
        // frame's fixed size.
        Canvas surface = new Canvas
        {
            Width = Width - 2, Height = Height - 2, Background = Paint("#FFF9F2"),
        };
        Border frame = new Border
        {
            Child = surface, Width = Width, Height = Height,
            BorderBrush = Paint("#7E7E7E"), BorderThickness = new Thickness(1), ClipToBounds = true,
        };
        Popup popup = new Popup
        {
            Child = frame, PlacementTarget = anchor,
            Placement = PlacementMode.TopEdgeAlignedLeft, VerticalOffset = -1, IsLightDismissEnabled = true,
        };
        // Each divider is two pixels tall with a grey top edge over white, starting one pixel
        // above the listed offset and inset four pixels from the left.
        foreach (int line in new int[] { 34, 160 })
        {
            Border divider = new Border
            {
                Width = Width - 10, Height = 2, Background = Brushes.White,
                BorderBrush = Paint("#D0D0D0"), BorderThickness = new Thickness(0, 1, 0, 0),
            };
            Canvas.SetLeft(divider, 4);
            Canvas.SetTop(divider, line - 1);
            surface.Children.Add(divider);
        }
        List<(Button Button, StatusChoice Choice)> buttons = [];
        foreach ((int rowBottom, StatusChoice choice) in Rows)
        {
            Image image = new Image
            {
                Source = Icon(choice), Width = 16, Height = 16, Stretch = Stretch.None,
                VerticalAlignment = VerticalAlignment.Center,
            };
            TextBlock text = Label(choice.Label);
            text.Margin = new Thickness(7, 0, 0, 0);
            // Hit testing is off on the content so pointer hover and clicks land on the button
            // itself, which drives the highlight.
            Grid content = new Grid { ColumnDefinitions = new ColumnDefinitions("16,*"), Margin = new Thickness(4, 0, 4, 0), IsHitTestVisible = false };
            Ui.Add(content, image, 0, 0);
            Ui.Add(content, text, 0, 1);
            Border row = new Border { Child = content, Background = Brushes.Transparent };
            // The template is reduced to a bare presenter, dropping the stock button chrome, so
            // all hover and focus styling comes from the handler below.
            Button button = new Button
            {
                Width = Width - 2, Height = 21, MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(0), BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, Content = row,
                Template = new Avalonia.Controls.Templates.FuncControlTemplate<Button>(
                    (owner, _) => new Avalonia.Controls.Presenters.ContentPresenter { Content = owner.Content }),
            };
            AutomationProperties.SetName(button, choice.Label);
            button.PropertyChanged += (_, args) =>
            {
                if (args.Property != InputElement.IsEnabledProperty &&
                    args.Property != InputElement.IsPointerOverProperty &&
                    args.Property != InputElement.IsKeyboardFocusWithinProperty) return;
                // A row is highlighted only when it is enabled and either hovered or
                // keyboard-focused; a disabled row keeps a transparent background and grey text.
                bool visible = button.IsEnabled && (button.IsPointerOver || button.IsKeyboardFocusWithin);
                row.Background = visible ? Paint("#FFDFBF") : Brushes.Transparent;
                text.Foreground = button.IsEnabled ? (visible ? Paint("#F26D00") : Brushes.Black) : Paint("#A0A0A0");
            };
            Canvas.SetTop(button, rowBottom - 1);
            // The popup closes before the callback runs, so select sees the menu already closed.
            button.Click += (_, _) => { popup.Close(); select(choice); };
            buttons.Add((button, choice));
            surface.Children.Add(button);
        }
        // Focus goes back to the anchor, but only if it can still take it.
        popup.Closed += (_, _) => { if (anchor.IsEffectivelyEnabled) anchor.Focus(); };
        anchor.Click += (_, _) =>
        {
            // Enabled states are refreshed on every anchor click, including the click that closes
            // the popup, before the toggle.
            foreach ((Button row, StatusChoice choice) in buttons) row.IsEnabled = enabled(choice);
            popup.IsOpen = !popup.IsOpen;
            // Focusing the canvas makes the arrow-key handler below receive input right after
            // opening.
            if (popup.IsOpen) surface.Focus();
        };
        anchor.DetachedFromVisualTree += (_, _) => popup.IsOpen = false;
        surface.Focusable = true;
        // Tunnel routing lets the canvas see keys before the focused row button does. Up from the
        // first enabled row, or with nothing focused (position -1), wraps to the last. Down wraps
        // with modulo: with 3 enabled rows and the third focused, (2 + 1) % 3 = 0 selects the
        // first, and with nothing focused it goes to the first.
        surface.AddHandler(InputElement.KeyDownEvent, (_, args) =>
        {
            if (args.Key == Key.Escape) { popup.Close(); args.Handled = true; return; }
            if (args.Key is not (Key.Up or Key.Down or Key.Home or Key.End)) return;
            Button[] active = [.. buttons.Select(item => item.Button).Where(button => button.IsEnabled)];
            if (active.Length == 0) return;
            int position = Array.FindIndex(active, button => button.IsFocused);
            int next = args.Key == Key.Home ? 0
                : args.Key == Key.End ? active.Length - 1
                : args.Key == Key.Up ? (position <= 0 ? active.Length - 1 : position - 1)
                : (position + 1) % active.Length;
            active[next].Focus(NavigationMethod.Directional);
            args.Handled = true;
        }, RoutingStrategies.Tunnel);
        return popup;
    }

    internal static TextBlock Label(string text)
    {
        TextBlock label = new TextBlock
        {
            Text = text, FontSize = 11, FontFamily = OperatingSystem.IsWindows() ? new FontFamily("Tahoma") : Ui.Font,
            Foreground = Brushes.Black, VerticalAlignment = VerticalAlignment.Center,
        };
        Ui.AlignText(label);
        TextOptions.SetTextRenderingMode(label, Avalonia.Media.TextRenderingMode.SubpixelAntialias);
        return label;
    }

    /// <summary>
    /// Each call parses the hex string and returns a new brush; an invalid string makes Color.Parse
    /// throw.
    /// </summary>
    internal static SolidColorBrush Paint(string hex) => new(Color.Parse(hex));
}
