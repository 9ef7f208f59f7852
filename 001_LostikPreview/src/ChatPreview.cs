/*
 * Builds a fixed-size chat card from Avalonia controls: an eight-row grid (title strip, tabs,
 * toolbar, call bar, messages with a side column, status line, mode toggles, composer) with a menu
 * panel laid over it. The constructor creates every control once and keeps the changeable ones in
 * fields. The public Set* and Bind* methods later swap their children, text, images, visibility
 * and click handlers, and the sample path fills the same slots with fixed content. Actions leave
 * the view through the Live* delegates and the callbacks passed to Bind*, and the view keeps only
 * the unread icon between calls.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace LostikPreview;

/// <summary>
/// The chat view, 577 by 492: title strip, tabs, toolbar, messages with the portraits beside them,
/// status line, composer and send key. The preview program shows it with sample content; in live
/// mode the Bind* and SetLive* calls supply the content and the actions.
/// </summary>
internal sealed class ChatPreview : Border
{
    /// <summary>
    /// StripHeight and VideoWidth are also the room SetCallLayout adds to the default size when the
    /// call bar or video stack is shown.
    /// </summary>
    private const double DefaultWidth = 577, DefaultHeight = 492, StripHeight = 40, VideoWidth = 280;

    /// <summary>
    /// Fixed at construction: it decides whether the menu button opens the built-in menu or calls
    /// LiveMenu, and whether sample content is loaded.
    /// </summary>
    private readonly bool live;
    private readonly TextBlock name = LiveText("", 13, "#2b1f33", true);
    private readonly TextBlock detail = LiveText("", 11, "#5d4f68", false);
    private readonly Image presence = new() { Width = 16, Height = 16, Stretch = Stretch.None, IsVisible = false };
    private readonly Image unreadMark = new() { Width = 16, Height = 16, Stretch = Stretch.None, IsVisible = false };
    private readonly StackPanel tabs = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    private readonly StackPanel tools = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    private readonly StackPanel formatting = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    private readonly StackPanel calls = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    private readonly Border messages = new() { Background = Brushes.White };
    private readonly Border statusLine = new() { Height = 18, Padding = new Thickness(4, 2) };
    /// <summary>
    /// Hidden until SetCallLayout gives it a child, so row 3 of the layout takes no height by
    /// default.
    /// </summary>
    private readonly Border callStrip = new() { Height = StripHeight, IsVisible = false };
    private readonly Border video = new() { Width = VideoWidth, IsVisible = false };
    private readonly Border roster = new() { IsVisible = false };
    private readonly Image peerPortrait = Portrait(), ownPortrait = Portrait();
    /// <summary>
    /// Shares the side column with roster, and BindLive shows exactly one of the two.
    /// </summary>
    private readonly StackPanel portraits = new() { Spacing = 6, Margin = new Thickness(4) };
    private readonly Border menu = new() { IsVisible = false };
    private readonly Button menuButton, send, bold, italic, color, archive, profile, contacts;
    private readonly ToggleButton messageMode, smsMode;
    /// <summary>
    /// Set by SetLiveTabs before the tabs are rebuilt, and read by Tab and SetLiveUnreadFrame;
    /// while it is null, no unread image is drawn anywhere.
    /// </summary>
    private Bitmap? unreadIcon;

    public TextBox Composer { get; } = new()
    {
        Height = 58, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        PlaceholderText = "Сообщение", BorderThickness = new Thickness(1),
    };

    /// <summary>In live mode the menu button passes itself here instead of opening the view's own menu.</summary>
    public Action<Button>? LiveMenu { get; set; }
    /// <summary>Raised when the composer switches between message (false) and SMS (true).</summary>
    public Action<bool>? LiveModeChanged { get; set; }
    /// <summary>The smiles button; the view inserts the text handed back at the caret.</summary>
    public Action<Action<string>>? LiveSmileCatalog { get; set; }
    public Action? LiveSend { get; set; }

    public ChatPreview() : this(false) { }

    public ChatPreview(bool live)
    {
        // Stored in a field because the menu button's handler reads it later; the other
        // constructor chain passes false.
        this.live = live;
        Width = DefaultWidth;
        Height = DefaultHeight;
        ClipToBounds = true;
        CornerRadius = new CornerRadius(9);
        Background = ThemeTone.Brush("#cfcbdf");
        BorderBrush = ThemeTone.Brush("#a99ab0");
        BorderThickness = new Thickness(1);

        menuButton = TextKey("Меню ▾", "Меню");
        menuButton.Click += (_, _) =>
        {
            // In live mode the built-in menu is never toggled here; the host receives the button,
            // for example to anchor its own popup.
            if (this.live) LiveMenu?.Invoke(menuButton);
            else ShowMenu(!menu.IsVisible);
        };
        send = SendKey();
        // With no LiveSend set, as in the preview, the click does nothing.
        send.Click += (_, _) => LiveSend?.Invoke();
        bold = TextKey("Ж", "Жирный", FontWeight.Bold);
        italic = TextKey("К", "Курсив");
        italic.FontStyle = FontStyle.Italic;
        color = TextKey("А", "Цвет текста");
        color.Foreground = ThemeTone.Brush("#b0306a");
        formatting.Children.AddRange([bold, italic, color]);
        var smiles = TextKey("☺", "Смайлики");
        // Insert is handed over as the callback, so whatever text the catalog returns lands at the
        // composer's caret or replaces its selection.
        smiles.Click += (_, _) => LiveSmileCatalog?.Invoke(Insert);
        archive = IconKey("history", "Архив сообщений");
        profile = IconKey("right-avatars", "Анкета");
        contacts = IconKey("contacts", "Окно контактов");
        tools.Children.AddRange([menuButton, formatting, smiles, archive, profile, contacts]);
        messageMode = ModeKey("Сообщение", false);
        smsMode = ModeKey("SMS", true);
        messageMode.IsChecked = true;

        // Columns: badge (25), presence and name, a stretching drag area, unread mark, minimize,
        // close. The background strip is added first so the later children draw over it.
        var title = new Grid { ColumnDefinitions = new ColumnDefinitions("25,Auto,*,Auto,Auto,Auto"), Height = 30 };
        // Not hit-testable, so presses fall through to the drag area and keys above it.
        title.Children.Add(new Strip { Kind = "title", Height = 29, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false });
        Grid.SetColumnSpan(title.Children[0], 6);
        // Given no column, the badge stays in column 0.
        title.Children.Add(TitleBadge());
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        heading.Children.AddRange([presence, name, detail]);
        detail.VerticalAlignment = name.VerticalAlignment = VerticalAlignment.Center;
        Place(title, heading, 0, 1);
        var drag = new Border { Background = Brushes.Transparent };
        drag.PointerPressed += (_, args) =>
        {
            // Only a left-button press on a view hosted directly in a Window starts a window move;
            // anywhere else the press is ignored.
            if (TopLevel.GetTopLevel(this) is Window window && args.GetCurrentPoint(drag).Properties.IsLeftButtonPressed)
                window.BeginMoveDrag(args);
        };
        Place(title, drag, 0, 2);
        Place(title, unreadMark, 0, 3);
        Place(title, CaptionKey("win-min", "Свернуть", window => window.WindowState = WindowState.Minimized), 0, 4);
        Place(title, CaptionKey("win-close", "Закрыть", window => window.Close()), 0, 5);

        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(4, 2) };
        Place(toolbar, tools, 0, 0);
        Place(toolbar, calls, 0, 1);

        // A fixed 110 wide; portraits and roster sit in the same cell and visibility picks which
        // one shows.
        var side = new Grid { Width = 110 };
        portraits.Children.AddRange([peerPortrait, ownPortrait]);
        side.Children.AddRange([portraits, roster]);
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 3, Margin = new Thickness(4, 0) };
        Place(body, new Border { Child = messages, BorderBrush = ThemeTone.Brush("#a99ab0"), BorderThickness = new Thickness(1) }, 0, 0);
        Place(body, side, 0, 1);
        Place(body, video, 0, 2);

        var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(4, 2, 4, 0) };
        modes.Children.AddRange([messageMode, smsMode]);
        var composerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 4, Margin = new Thickness(4, 2, 4, 6) };
        Place(composerRow, Composer, 0, 0);
        send.VerticalAlignment = VerticalAlignment.Bottom;
        Place(composerRow, send, 0, 1);

        // Only row 4 (the message body) stretches, so when SetCallLayout grows the height, the
        // extra room goes to the call strip row while the fixed rows keep their sizes.
        var layout = new Grid { RowDefinitions = new RowDefinitions("30,Auto,Auto,Auto,*,Auto,Auto,Auto") };
        Place(layout, title, 0, 0);
        Place(layout, new Border { Child = tabs, Margin = new Thickness(4, 2, 4, 0) }, 1, 0);
        Place(layout, toolbar, 2, 0);
        Place(layout, callStrip, 3, 0);
        callStrip.Margin = new Thickness(4, 0, 4, 2);
        Place(layout, body, 4, 0);
        Place(layout, statusLine, 5, 0);
        Place(layout, modes, 6, 0);
        Place(layout, composerRow, 7, 0);

        menu.Child = MenuList();
        menu.HorizontalAlignment = HorizontalAlignment.Left;
        menu.VerticalAlignment = VerticalAlignment.Top;
        // The top margin drops the menu below the title, tab and toolbar rows, and the root Panel
        // draws it above the layout because it is added after it.
        menu.Margin = new Thickness(4, 78, 0, 0);
        var root = new Panel();
        root.Children.AddRange([layout, menu]);
        Child = root;
        // The preview path fills the slots BindLive and SetLiveTitle would fill in live mode.
        if (!live) ShowSample();
    }

    /// <summary>A text label for the chat view; its colour follows the theme hue.</summary>
    public static TextBlock LiveText(string text, double size, string colorHex, bool bold) => new OutlineLabel
    {
        Text = text, FontSize = size, Foreground = ThemeTone.Brush(colorHex),
        FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>The product mark drawn at the left of a chat card's title strip; a new control each call.</summary>
    public static Control TitleBadge() => new Image
    {
        Source = LostikIcons.Get(BrandIcon.Logo), Width = 16, Height = 16, Stretch = Stretch.None,
        Margin = new Thickness(6, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
    };

    /// <summary>Shows or hides the view's own menu, drawn inside the view so a window capture holds it.</summary>
    public void ShowMenu(bool visible) => menu.IsVisible = visible;

    public void SetLiveHeader(string title, string text)
    {
        // Only the text changes; the presence icon is left as it was.
        name.Text = title;
        detail.Text = text;
    }

    public void SetLiveTitle(string title, string text, IImage? icon)
    {
        SetLiveHeader(title, text);
        presence.Source = icon;
        // A null icon hides the presence image instead of leaving an empty 16-pixel gap.
        presence.IsVisible = icon is not null;
    }

    public void BindLive(Control center, Control status, Action openArchive, Action openProfile,
        Action openContacts, Control? groupRoster)
    {
        // The center and status controls are hosted directly, so the caller keeps updating them
        // itself.
        messages.Child = center;
        statusLine.Child = status;
        // Handlers are added, not replaced, so every call to BindLive adds one more action to each
        // of these keys.
        archive.Click += (_, _) => openArchive();
        profile.Click += (_, _) => openProfile();
        contacts.Click += (_, _) => openContacts();
        roster.Child = groupRoster;
        roster.IsVisible = groupRoster is not null;
        // A group roster replaces the two portraits in the side column; without one, the portraits
        // show.
        portraits.IsVisible = groupRoster is null;
    }

    public void BindToolbar(Action attach, Action newGroup, Action replyToLatest, Action changePhoto)
    {
        // The four keys go just before the formatting group, in list order, because index advances
        // after each insert. Example: formatting at 1 puts attach at 1, group at 2, reply at 3,
        // photo at 4, and formatting moves to 5.
        var index = tools.Children.IndexOf(formatting);
        foreach (var (icon, label, action) in new[]
                 {
                     ("file", "Прикрепить файл", attach), ("add", "Новая группа", newGroup),
                     ("pen", "Ответить на последнее", replyToLatest), ("right-avatars", "Сменить фото", changePhoto),
                 })
        {
            var key = IconKey(icon, label);
            key.Click += (_, _) => action();
            tools.Children.Insert(index++, key);
        }
    }

    public void BindFormatting(Action applyBold, Action applyItalic, Action<Button> chooseColor)
    {
        bold.Click += (_, _) => applyBold();
        italic.Click += (_, _) => applyItalic();
        // The color key itself is passed so the caller can place a picker by it.
        color.Click += (_, _) => chooseColor(color);
    }

    /// <summary>
    /// Disabling the panel disables bold, italic and color together.
    /// </summary>
    public void SetFormattingEnabled(bool enabled) => formatting.IsEnabled = enabled;

    /// <summary>
    /// The caller's buttons are added as they are, after whatever the calls panel already holds.
    /// </summary>
    public void BindCall(Button voice, Button options, Button camera) => calls.Children.AddRange([voice, options, camera]);

    /// <summary>
    /// Places the call bar above the messages and the video stack beside them, growing the view by
    /// their room; (null, null) gives back the default size.
    /// </summary>
    public void SetCallLayout(Control? strip, Control? stack)
    {
        callStrip.Child = strip;
        callStrip.IsVisible = strip is not null;
        video.Child = stack;
        video.IsVisible = stack is not null;
        // The extra 3 matches the body grid's ColumnSpacing and the extra 2 matches the call
        // strip's bottom margin. With both shown, the view is 860 by 534; (null, null) restores
        // 577 by 492.
        Width = DefaultWidth + (stack is null ? 0 : VideoWidth + 3);
        Height = DefaultHeight + (strip is null ? 0 : StripHeight + 2);
    }

    /// <summary>Switches the composer to message or SMS mode; LiveModeChanged is raised only on a change.</summary>
    public void SetLiveComposerMode(bool sms)
    {
        // Compared before the toggles are written, so calling twice with the same value raises the
        // event at most once.
        var changed = smsMode.IsChecked != sms;
        smsMode.IsChecked = sms;
        // Both toggles are written on every call so they always show opposite states, even after a
        // click has just flipped one of them.
        messageMode.IsChecked = !sms;
        if (changed) LiveModeChanged?.Invoke(sms);
    }

    /// <summary>The view keeps no bitmap of its own: a later call or (null, null) lets the old ones go.</summary>
    public void SetLivePortraits(Bitmap? own, Bitmap? peer)
    {
        ownPortrait.Source = own;
        peerPortrait.Source = peer;
    }

    public void SetLiveSendEnabled(bool enabled) => send.IsEnabled = enabled;

    public void SetLiveTabs(IReadOnlyList<LiveTab> items, Bitmap unread, bool unreadFrame)
    {
        // Stored first because Tab reads it while building each tab.
        unreadIcon = unread;
        tabs.Children.Clear();
        // Tabs are rebuilt from scratch each call, so a tab left out of items disappears.
        foreach (var item in items) tabs.Children.Add(Tab(item));
        SetLiveUnreadFrame(unreadFrame);
    }

    public void SetLiveUnreadFrame(bool visible)
    {
        unreadMark.Source = unreadIcon;
        // Before any SetLiveTabs the icon is null and the mark stays hidden whatever is asked.
        unreadMark.IsVisible = visible && unreadIcon is not null;
    }

    private void Insert(string text)
    {
        var current = Composer.Text ?? "";
        // The selection may run in either direction, so it is normalized to start ≤ end before
        // slicing.
        var start = Math.Min(Composer.SelectionStart, Composer.SelectionEnd);
        var end = Math.Max(Composer.SelectionStart, Composer.SelectionEnd);
        // Replaces the selection, or inserts at the caret when it is empty. Example: text "abc"
        // with selection 1..2 and inserted "X" gives "aXc".
        Composer.Text = current[..start] + text + current[end..];
        // Puts the caret just after the inserted text and clears the selection; in the example, at
        // 2.
        Composer.SelectionStart = Composer.SelectionEnd = Composer.CaretIndex = start + text.Length;
        Composer.Focus();
    }

    private void ShowSample()
    {
        SetLiveTitle("Собеседник", "в сети", LostikIcons.Get(BrandIcon.Online));
        // The sample tab's Select and Close callbacks do nothing.
        tabs.Children.Add(Tab(new LiveTab("Собеседник", true, false, false, () => { }, () => { })));
        var list = new StackPanel { Margin = new Thickness(6), Spacing = 6 };
        foreach (var (who, time, text, ink) in new[]
                 {
                     ("Собеседник", "12:04", "Привет! Как дела?", "#a0306a"),
                     ("Я", "12:05", "Привет, всё хорошо. Смотрю новое окно переписки.", "#3a4fa0"),
                     ("Собеседник", "12:06", "Выглядит знакомо :)", "#a0306a"),
                 })
        {
            var line = new StackPanel();
            line.Children.Add(LiveText($"{who}  {time}", 11, ink, true));
            var body = LiveText(text, 12, "#101010", false);
            body.TextWrapping = TextWrapping.Wrap;
            line.Children.Add(body);
            list.Children.Add(line);
        }
        messages.Child = list;
        statusLine.Child = LiveText("Enter — отправить", 11, "#756c73", false);
    }

    private Control MenuList()
    {
        var list = new StackPanel { Margin = new Thickness(2) };
        foreach (var (icon, label) in new[]
                 {
                     ("pen", "Написать сообщение"), ("file", "Прикрепить файл…"), ("buzz", "Будильник"),
                     ("contacts", "Упомянуть контакт…"), ("right-avatars", "Анкета"), ("history", "Архив сообщений"),
                     ("add", "Подписка…"), ("ignore", "Заблокировать…"), ("zoom", "Окно контактов"),
                 })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Height = 21 };
            row.Children.Add(new Image { Source = Art.Get(icon), Width = 16, Height = 16 });
            row.Children.Add(LiveText(label, 11, "#101010", false));
            list.Children.Add(row);
        }
        var frame = new Border
        {
            Child = list, Background = Brushes.White, BorderBrush = ThemeTone.Brush("#907ca6"),
            BorderThickness = new Thickness(1), Padding = new Thickness(4, 2), MinWidth = 180,
        };
        // A press anywhere on the menu hides it; the rows carry no actions of their own.
        frame.PointerPressed += (_, _) => ShowMenu(false);
        return frame;
    }

    private Control Tab(LiveTab item)
    {
        // A typing peer gets " …" after the name; the selected tab's label is bold.
        var label = LiveText(item.Typing ? item.Name + " …" : item.Name, 11, "#2b1f33", item.Selected);
        var close = LiveText("×", 12, "#5d4f68", true);
        close.Cursor = new Cursor(StandardCursorType.Hand);
        // Marking the press handled keeps it from bubbling to the tab's own handler, so closing a
        // tab does not also select it.
        close.PointerPressed += (_, args) => { args.Handled = true; item.Close(); };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The unread image needs both the item's flag and an icon from SetLiveTabs.
        if (item.Unread && unreadIcon is not null) row.Children.Add(new Image { Source = unreadIcon, Width = 16, Height = 16 });
        row.Children.AddRange([label, close]);
        var tab = new Border
        {
            Child = row, Padding = new Thickness(6, 2), CornerRadius = new CornerRadius(4, 4, 0, 0),
            Background = ThemeTone.Brush(item.Selected ? "#f4eef8" : "#d9c7e5"),
            BorderBrush = ThemeTone.Brush("#a99ab0"), BorderThickness = new Thickness(1, 1, 1, 0),
        };
        // Named after the plain name, without the typing mark.
        AutomationProperties.SetName(tab, item.Name);
        tab.PointerPressed += (_, _) => item.Select();
        return tab;
    }

    private void Place(Grid grid, Control child, int row, int column)
    {
        Grid.SetRow(child, row);
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    /// <summary>
    /// UniformToFill fills the 96-pixel square and crops what overflows.
    /// </summary>
    private static Image Portrait() => new() { Width = 96, Height = 96, Stretch = Stretch.UniformToFill };

    /// <summary>
    /// Every text key gets its label both as the accessibility name and as a tooltip.
    /// </summary>
    private static Button TextKey(string text, string label, FontWeight? weight = null)
    {
        var button = new Button
        {
            Content = text, FontSize = 11, FontWeight = weight ?? FontWeight.Normal, MinWidth = 22, Height = 22,
            Padding = new Thickness(5, 1), Background = ThemeTone.Brush("#f4eef8"), BorderBrush = ThemeTone.Brush("#a592b0"),
            BorderThickness = new Thickness(1), VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
        return button;
    }

    private static Button IconKey(string icon, string label)
    {
        // Reuses the text key's size, colours, tooltip and name, then swaps the text for a
        // 16-pixel image with tighter padding.
        var button = TextKey("", label);
        button.Content = new Image { Source = Art.Get(icon), Width = 16, Height = 16 };
        button.Padding = new Thickness(2);
        return button;
    }

    private ToggleButton ModeKey(string text, bool sms)
    {
        var button = new ToggleButton
        {
            Content = LiveText(text, 11, "#2b1f33", false), Padding = new Thickness(6, 1), Height = 20,
            Background = ThemeTone.Brush("#e6dcee"), BorderThickness = new Thickness(0),
        };
        // Both toggles route through SetLiveComposerMode, which writes the pair together.
        button.Click += (_, _) => SetLiveComposerMode(sms);
        return button;
    }

    /// <summary>A window key drawn from the caption art, with hover and pressed states.</summary>
    private Button CaptionKey(string art, string label, Action<Window> click)
    {
        var image = new Image { Source = Art.Get(art), Stretch = Stretch.None };
        var button = new Button { Content = image, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        button.PropertyChanged += (_, change) =>
        {
            // Pressed wins over hover, and hover over normal, so the art names are art+"-pressed",
            // art+"-hover" or art itself.
            if (change.Property == IsPointerOverProperty || change.Property == Button.IsPressedProperty)
                image.Source = Art.Get(button.IsPressed ? art + "-pressed" : button.IsPointerOver ? art + "-hover" : art);
        };
        // Inside any host that is not a Window, the key does nothing.
        button.Click += (_, _) => { if (TopLevel.GetTopLevel(this) is Window window) click(window); };
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>The send key: a three-slice skin that follows the pointer, press and focus.</summary>
    private static Button SendKey()
    {
        var skin = new Border();
        var text = LiveText("Отправить", 11, "#2b1f33", true);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        var face = new Panel { Width = 84, Height = 24 };
        face.Children.AddRange([skin, text]);
        var button = new Button { Content = face, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        void update()
        {
            // Pressed outranks hover, and an empty string means neither.
            var mouse = button.IsPressed ? "pressed" : button.IsPointerOver ? "hover" : "";
            // Focus is combined with the pointer state. Examples: focused and hovered gives
            // "focus-hover", focused only gives "focus", and neither gives "normal".
            var state = button.IsFocused ? mouse == "" ? "focus" : "focus-" + mouse : mouse == "" ? "normal" : mouse;
            // A new Strip is created on every state change instead of updating one in place.
            skin.Child = new Strip { Kind = "send", State = state };
        }
        button.PropertyChanged += (_, change) =>
        {
            if (change.Property == IsPointerOverProperty || change.Property == Button.IsPressedProperty
                || change.Property == IsFocusedProperty) update();
        };
        // Run once so the key has a skin before any property changes.
        update();
        AutomationProperties.SetName(button, "Отправить");
        return button;
    }
}
