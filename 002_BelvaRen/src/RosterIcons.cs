/*
 * Builds the roster's picture buttons and menu items from PNG assets packed under RosterArt,
 * caching each decoded bitmap by name. The button factories all go through CreateButton, which
 * sets a fixed size, hand cursor, accessible name and tooltip. Most of them then hand Observe an
 * update callback. That callback picks a state suffix from pointer, press, check and focus, and
 * swaps the image source to match. With the chrome flag set, the image is resolved through
 * ThemeTone.Chrome, and the callback also follows ThemeTone.Changed while the button is in the
 * visual tree. Sliced buttons lay left, mid and right images into a three-column grid.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LostikPreview;
using System.Linq;

namespace BelvaRen;

internal static class RosterIcons
{
    /// <summary>
    /// Keyed by exact asset name and never evicted, so each distinct name is opened and decoded
    /// once and then reused.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> cache = new(StringComparer.Ordinal);

    public static Bitmap Get(string name)
    {
        if (cache.TryGetValue(name, out var bitmap)) return bitmap;
        // The stream is only read by the Bitmap constructor below and is disposed when Get
        // returns.
        using var stream = AssetLoader.Open(AssetUri(name));
        // The assignment expression yields the stored bitmap, so caching and returning happen in
        // one step.
        return cache[name] = new Bitmap(stream);
    }

    public static Uri AssetUri(string name) =>
        new($"avares://BelvaRen/RosterArt/{name}.png");

    /// <summary>
    /// With Stretch.None the bitmap is drawn at its own pixel size and centred in the size-by-size
    /// box rather than scaled to it.
    /// </summary>
    public static Image Picture(string name, int size = 16) => new Image
    {
        Width = size,
        Height = size,
        Stretch = Stretch.None,
        Source = Get(name),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    public static MenuItem MenuItem(string label, string icon, Action action, bool enabled = true)
    {
        // The item is created without an icon, and a 16-pixel picture is set afterwards.
        var item = DeskMenu.Item(label, null, action, enabled);
        item.Icon = Picture(icon);
        return item;
    }

    public static Button Search(Action action)
    {
        // No Observe call here, so this button keeps the plain "search" bitmap in every state
        // inside an 18x18 box.
        var button = CreateButton<Button>("Найти", Picture("search"), 18, 18);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Adapter for callers that do not need the button passed back.
    /// </summary>
    public static Button Tool(string label, string icon, Action action, bool rail = false) => Tool(label, icon, _ => action(), rail);

    public static Button Tool(string label, string icon, Action<Button> action, bool rail = false)
    {
        // Rail tools are 24x23 and theme-aware; others are 16x16 plain art. Either way the icon
        // name gets a state suffix such as "-hilited".
        var button = Stateful<Button>(label, icon, rail ? 24 : 16, rail ? 23 : 16, rail);
        // The callback receives the clicked button itself, for example to position something
        // relative to it.
        button.Click += (_, _) => action(button);
        return button;
    }

    public static Button DirectoryAction(string label, Bitmap artwork, int size, Action click)
    {
        var image = new Image { Width = size, Height = size, Stretch = Stretch.None, Source = artwork };
        Control face = image;
        // Only 16-pixel art is framed in a 23x23 rounded enamel tile; any other size shows the
        // bare image.
        if (size == 16)
            face = new Border
            {
                Width = 23,
                Height = 23,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = Ui.Edge,
                Background = DeskChrome.Enamel("#fffaff", "#f6eef9", "#e1d7eb"),
                Child = image
            };
        var text = Ui.PixelText(label, 11);
        text.TextDecorations = TextDecorations.Underline;
        var content = Ui.Row(face, text);
        content.Spacing = 5;
        content.Margin = new Thickness(2, 0);
        content.HorizontalAlignment = HorizontalAlignment.Left;

        var surface = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent
        };
        // CreateButton fixes the width at 82, and NaN then lets the button grow with its label
        // while MinWidth keeps 82 as the floor.
        var button = CreateButton<Button>(label, surface, 82, 27);
        button.Width = double.NaN;
        // The transparent call template stretches the icon-and-label row across the button while
        // the row itself stays left-aligned.
        UseCallSurface(button, HorizontalAlignment.Stretch);
        var pressed = Ui.Brush("#dfd2e9");
        var hover = Ui.Brush("#efe7f5");
        // Priority is disabled first (opacity 0.48, no fill), then pressed, then hover or focus,
        // then transparent. chrome is false, so theme changes are not followed.
        Observe(button, () =>
        {
            surface.Opacity = button.IsEffectivelyEnabled ? 1 : 0.48;
            surface.Background = button.IsEffectivelyEnabled
                ? button.IsPressed ? pressed
                    : button.IsPointerOver || button.IsFocused
                        ? hover
                        : Brushes.Transparent
                : Brushes.Transparent;
        }, false);
        // Observe does not watch enablement, so this handler repeats the same look calculation
        // when the effective enabled state changes, for example when a parent is disabled.
        button.PropertyChanged += (_, change) =>
        {
            if (change.Property == InputElement.IsEffectivelyEnabledProperty ||
                change.Property == InputElement.IsFocusedProperty)
            {
                surface.Opacity = button.IsEffectivelyEnabled ? 1 : .48;
                surface.Background = button.IsEffectivelyEnabled ? button.IsPressed ? pressed : button.IsPointerOver || button.IsFocused ? hover : Brushes.Transparent : Brushes.Transparent;
            }
        };
        button.Click += (_, _) => click();
        return button;
    }

    public static Button CallAction(string label, string action, Action start)
    {
        // The image has no source until Observe runs the first update just below.
        var image = new Image { Width = 42, Height = 31, Stretch = Stretch.None };
        var button = CreateButton<Button>(label, image, 42, 31);
        Observe(button, () =>
        {
            // A disabled button shows "dis" whatever the pointer does; otherwise pressed beats
            // hover. A hovered, enabled button gives "call-<action>-h".
            var state = !button.IsEnabled ? "dis" : button.IsPressed ? "p" : button.IsPointerOver ? "h" : "d";
            var name = "call-" + action + "-" + state;
            image.Source = ThemeTone.Chrome(RosterIcons.AssetUri(name), () => RosterIcons.Get(name), true, false);
        }, true);
        // IsEnabled is not one of Observe's watched properties, so enabling or disabling is
        // handled here.
        button.PropertyChanged += (_, change) =>
        {
            if (change.Property == InputElement.IsEnabledProperty)
            {
                var state = !button.IsEnabled ? "dis" : button.IsPressed ? "p" : button.IsPointerOver ? "h" : "d";
                image.Source = ThemeTone.Chrome(RosterIcons.AssetUri("call-" + action + "-" + state), () => RosterIcons.Get("call-" + action + "-" + state), true, false);
            }
        };
        button.Click += (_, _) => start();
        return button;
    }

    public static ToggleButton AudioToggle(string label, string art, Action<bool> change)
    {
        // Stateful fills in the art; UseCallSurface then replaces the template so only the image
        // shows.
        var toggle = Stateful<ToggleButton>(label, art, 16, 16);
        UseCallSurface(toggle);
        // ToggleButton flips IsChecked before raising Click, so change receives the new state,
        // with null treated as false.
        toggle.Click += (_, _) => change(toggle.IsChecked ?? false);
        return toggle;
    }

    public static void UseCallSurface(Button button, HorizontalAlignment contentAlignment = HorizontalAlignment.Center)
    {
        // The template reads target.Content once when it is applied and draws no background or
        // border of its own.
        button.Template = new FuncControlTemplate<Button>((target, _) => new Border
        {
            Background = Brushes.Transparent,
            Child = new ContentPresenter
            {
                Content = target.Content,
                HorizontalAlignment = contentAlignment,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
    }

    /// <summary>
    /// The checked state means the feature is off. With enabled true the button starts unchecked
    /// and is labelled turnOff. A click checks it, calls change(false), and relabels it turnOn.
    /// </summary>
    public static ToggleButton RailSwitch(
        string icon, string turnOff, string turnOn, bool enabled, Action<bool> change)
    {
        var button = Stateful<ToggleButton>(turnOff, icon, 24, 23, chrome: true);
        void Semantics()
        {
            var label = button.IsChecked ?? false ? turnOn : turnOff;
            AutomationProperties.SetName(button, label);
            ToolTip.SetTip(button, label);
        }
        button.IsCheckedChanged += (_, _) => Semantics();
        button.Click += (_, _) => change(!(button.IsChecked ?? false));
        // Assigning false to a button that is already unchecked may raise no change, hence the
        // direct Semantics call after it.
        button.IsChecked = !enabled;
        Semantics();
        return button;
    }

    public static Button Preset(string label, int number, Action select)
    {
        // Art names follow "preset_<number>-<state>", so preset 3 hovered loads
        // "preset_3-hilited".
        var button = Stateful<Button>(label, $"preset_{number}", 43, 23);
        button.Click += (_, _) => select();
        return button;
    }

    public static Button Menu(Action<Button> open)
    {
        var button = EnamelButton("Меню", 53);
        button.Click += (_, _) => open(button);
        return button;
    }

    /// <summary>
    /// Menu style: 25 high, 9,*,10 columns, link-coloured text and themed menu slices.
    /// </summary>
    public static Button EnamelButton(string label, int width) => SlicedButton(label, width, true);

    /// <summary>
    /// Dialog style: 24 high, 9,*,9 columns, grey text and skin-send slices from DialogArt.
    /// </summary>
    public static Button DialogAction(string label, int width = 90) => SlicedButton(label, width, false);

    /// <summary>
    /// Transfer style: 19 high, 6,*,6 columns and transfer-button slices, with ThemeTone's last
    /// flag set.
    /// </summary>
    public static Button TransferAction(string label, int width) => SlicedButton(label, width, false, true);

    /// <summary>
    /// Loads art from the LostikPreview assembly through ThemeTone, falling back to Art.Get for the
    /// plain bitmap.
    /// </summary>
    private static Bitmap DialogArt(string key)
    {
        return ThemeTone.Chrome(
            new Uri("avares://LostikPreview/Art/" + key + ".png"),
            () => Art.Get(key),
            false,
            false);
    }

    public static Button CaptionButton(string label, bool close, Action action)
    {
        // The close glyph is 15 wide and minimise is 16, both 17 high.
        var normalWidth = close ? 15 : 16;
        var image = new Image { Width = normalWidth, Height = 17, Stretch = Stretch.None };
        var button = CreateButton<Button>(label, image, normalWidth, 17);
        Observe(button, () =>
        {
            // Focus is ignored here. A hovered close button loads "win-close-hover", and a resting
            // one loads plain "win-close".
            var state = button.IsPressed ? "-pressed" : button.IsPointerOver ? "-hover" : "";
            image.Source = DialogArt(close ? "win-close" + state : "win-min" + state);
        }, true);
        button.Click += (_, _) => action();
        return button;
    }

    private static Button SlicedButton(string label, int width, bool menu, bool transfer = false)
    {
        // When both flags are set, transfer wins over menu.
        var height = transfer ? 19 : menu ? 25 : 24;
        var keys = new[] { "left", "mid", "right" };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(
                transfer ? "6,*,6" : menu ? "9,*,10" : "9,*,9")
        };
        var parts = keys.Select(_ => new Image { Stretch = Stretch.Fill }).ToArray();
        for (var i = 0; i < parts.Length; i++) Ui.Add(grid, parts[i], 0, i);
        var text = Ui.PixelText(
            label, 11, true, menu ? Ui.Link : Ui.Brush("#575757"));
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        // The fixed-size layer is not hit-testable, so pointer input falls through to the button
        // and drives its states.
        var content = new Grid { Width = width, Height = height, IsHitTestVisible = false };
        content.Children.Add(grid);
        content.Children.Add(text);

        var button = CreateButton<Button>(label, content, width, height);
        Observe(button, () =>
        {
            // Menu and transfer art encode only the mouse state, as in "menu-left-hilited". Dialog
            // art also encodes focus, so a focused, hovered button loads
            // "skin-send-focus-hover-mid".
            var mouse = button.IsPressed ? "pressed"
                : button.IsPointerOver ? "hilited" : "default";
            var part = button.IsPressed
                ? button.IsFocused ? "focus-pressed" : "pressed"
                : button.IsPointerOver ? button.IsFocused ? "focus-hover" : "hover"
                    : button.IsFocused ? "focus" : "normal";
            // All three slices always share one state, so the edges and middle never mismatch.
            for (var i = 0; i < keys.Length; i++)
            {
                var key = $"{(transfer ? "transfer-button" : "menu")}-{keys[i]}-{mouse}";
                parts[i].Source = menu || transfer
                    ? ThemeTone.Chrome(
                        AssetUri(key),
                        () => Get(key),
                        false,
                        transfer)
                    : DialogArt($"skin-send-{part}-{keys[i]}");
            }
        }, true);
        return button;
    }

    /// <summary>
    /// The new() constraint lets the same builder produce both Button and ToggleButton.
    /// </summary>
    private static T Stateful<T>(string label, string icon, int width, int height, bool chrome = false)
        where T : Button, new()
    {
        var image = new Image { Width = width, Height = height, Stretch = Stretch.None, IsHitTestVisible = false };
        var button = CreateButton<T>(label, image, width, height);
        Observe(button, () =>
        {
            // "checked_pressed" is used only for checked toggles whose icon starts with "voice-";
            // any other press gives "pressed". Unpressed checked toggles use "checked" or
            // "checked_hilited".
            var state = button.IsPressed
                ? icon.StartsWith("voice-", StringComparison.Ordinal) && button is ToggleButton { IsChecked: true }
                    ? "checked_pressed"
                    : "pressed"
                : button is ToggleButton { IsChecked: true }
                    ? button.IsPointerOver ? "checked_hilited" : "checked"
                    : button.IsPointerOver ? "hilited" : "default";
            var name = icon + "-" + state;
            image.Source = chrome ? ThemeTone.Chrome(AssetUri(name), () => Get(name), true, false) : Get(name);
        }, chrome);
        return button;
    }

    /// <summary>
    /// update runs once immediately, and afterwards on each watched property change.
    /// </summary>
    private static void Observe(Button button, Action update, bool chrome)
    {
        button.PropertyChanged += (_, args) =>
        {
            if (args.Property == InputElement.IsPointerOverProperty ||
                args.Property == Button.IsPressedProperty ||
                args.Property == ToggleButton.IsCheckedProperty ||
                args.Property == InputElement.IsFocusedProperty) update();
        };
        if (chrome)
        {
            // Re-running update on attach picks up any theme change made while the button was
            // detached.
            button.AttachedToVisualTree += (_, _) => { ThemeTone.Changed += update; update(); };
            // Unsubscribing on detach keeps the static event from holding detached buttons and
            // their callbacks.
            button.DetachedFromVisualTree += (_, _) => ThemeTone.Changed -= update;
        }
        update();
    }

    private static T CreateButton<T>(string label, Control image, int width, int height)
        where T : Button, new()
    {
        // Setting MinWidth and MinHeight equal to the size stops layout from shrinking the art
        // box.
        var button = new T
        {
            Width = width,
            Height = height,
            MinWidth = width,
            MinHeight = height,
            Content = image,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        DeskChrome.ButtonSurface(button, true);
        // The content ignores hit testing so hover and press register on the button itself.
        image.IsHitTestVisible = false;
        // The same label serves as both the accessible name and the tooltip.
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
        return button;
    }
}
