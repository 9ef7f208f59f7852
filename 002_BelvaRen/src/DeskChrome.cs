/*
 * Builds the hand-drawn chrome for borderless windows and dialogs. Frame stacks a 30-pixel title
 * row (icon, caption, window buttons and a drag area) over the content, inside a rounded, clipping
 * border. ApplyDialog sizes an owned window, centres it and passes it to Frame in compact form
 * without a minimise button. ButtonSurface swaps a button's template for a border whose background
 * is recomputed on pointer, press, enable or background changes, using the shared hover and
 * pressed gradients. Check draws a check box from a square and a stepped tick, refreshed the same
 * way, while Key and Actions style and space the enamel dialog keys.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using LostikPreview;
using Path = Avalonia.Controls.Shapes.Path;

namespace BelvaRen;

/// <summary>Custom window frames, dialog chrome, check boxes and enamel keys.</summary>
internal static class DeskChrome
{
    /// <summary>
    /// Hover and Pressed are single shared brush instances that Update assigns to every templated
    /// button's border.
    /// </summary>
    private static readonly IBrush Hover = Enamel("#ffffff", "#f7eff9", "#d9c7e5");
    private static readonly IBrush Pressed = Enamel("#d4c0e0", "#e9d9ef", "#f5ecf8");
    /// <summary>
    /// A vertical gradient in relative units, running from the top edge to the bottom edge, with
    /// the middle colour placed at 54% of the height.
    /// </summary>
    public static IBrush Enamel(string top, string middle, string bottom) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops =
        {
            ThemeTone.Stop(top, 0), ThemeTone.Stop(middle, .54), ThemeTone.Stop(bottom, 1)
        }
    };

    public static Border Frame(Window window, Control content, string title,
        bool minimize = true, bool compact = false, Control? titleIcon = null,
        bool plainLogo = false, bool captionOnly = false)
    {
        // With system decorations off, the returned border is the whole visible frame, so moving,
        // minimising and closing depend on the drag area and buttons built below.
        window.WindowDecorations = WindowDecorations.None;
        // Example: Frame(w, c, "t", compact: true) is a chat card, but ApplyDialog never makes
        // one, because it passes captionOnly whenever titleIcon is null.
        bool chatCard = compact && titleIcon == null && !plainLogo && !captionOnly;
        // plainLogo replaces any titleIcon the caller passed.
        if (plainLogo)
        {
            // A transparent product mark at its natural size, with no pseudo-button.
            titleIcon = LostikIcons.Picture(BrandIcon.Runners);
            titleIcon.HorizontalAlignment = HorizontalAlignment.Left;
        }
        var label = compact ? Ui.PixelText(title, 13, true) : Ui.Text(title, 13, true);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        // Sets the first column's width. Caption-only gives 0, a chat card 25, a plain logo or the
        // default cross glyph 22, and a caller's icon 32. plainLogo is tested before titleIcon,
        // because the block above has already made titleIcon non-null.
        int iconAllowance = captionOnly ? 0 : chatCard ? 25 : plainLogo || titleIcon == null ? 22 : 32;
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"{iconAllowance},*,Auto"),
            ColumnSpacing = captionOnly ? 0 : 3
        };
        // Without an icon, a 14-pixel cross is drawn in the link colour. A chat card leaves this
        // column empty, because its badge is layered separately below.
        if (!chatCard && !captionOnly) grid.Add(titleIcon ?? new Path
        {
            Data = Geometry.Parse("M 7,1 L 7,13 M 1,4 L 13,10 M 1,10 L 13,4"),
            Stroke = Ui.Link,
            StrokeThickness = 1.2,
            Width = 14,
            Height = 14
        }, 0, 0);
        grid.Add(label, 0, 1);
        // In compact mode the "×" label is what makes WindowButton build the close variant of the
        // caption button.
        var close = WindowButton("×", "Закрыть", window.Close, compact);
        var buttons = minimize
            ? Ui.Row(
                WindowButton("−", "Свернуть", () => window.WindowState = WindowState.Minimized, compact),
                close)
            : Ui.Row(close);
        // Compact caption buttons sit flush with no gap between them.
        if (compact) buttons.Spacing = 0;
        grid.Add(buttons, 0, 2);
        // The transparent background is needed for the border to receive pointer presses at all.
        var drag = new Border { Background = Brushes.Transparent };
        drag.PointerPressed += (_, args) =>
        {
            // Only a left-button press starts a window move; other buttons fall through with no
            // effect.
            if (args.GetCurrentPoint(drag).Properties.IsLeftButtonPressed) window.BeginMoveDrag(args);
        };
        // Spans the icon and caption columns but not the buttons column, so the window buttons
        // stay clickable.
        Grid.SetColumnSpan(drag, 2);
        // Added after the icon and label, so it lies above them and catches presses made over the
        // caption.
        grid.Add(drag,0, 0);
        var titleInner = new Border
        {
            Background = Brushes.Transparent,
            Padding = plainLogo
                ? new Thickness(4, 0, 4, 2)
                : new Thickness(5, 1, 4, 2),
            Child = grid, Height = 30
        };
        // The content goes in the second row, which fills whatever height remains below the
        // 30-pixel title row.
        var titleBar = new Grid { RowDefinitions = new RowDefinitions("30,*") };
        // Hit testing is off so presses pass through the strip to the title row above it. In
        // compact non-chat frames it uses the "contact-title" kind and is 30 pixels high;
        // otherwise it is 29.
        var captionStrip = new Strip
            { Kind = compact && !chatCard ? "contact-title" : "title",
                Height = compact && !chatCard ? 30 : 29,
                VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        titleBar.Add(captionStrip, 0, 0);
        // The strip, badge and title row share one cell and are layered in the order they are
        // added.
        if (chatCard) titleBar.Add(ChatPreview.TitleBadge(), 0, 0);
        titleBar.Add(titleInner, 0, 0);
        titleBar.Add(content, 1, 0);
        // ClipToBounds trims the children to the rounded corners (9 pixels when compact, 8
        // otherwise).
        return new Border
        {
            Child = titleBar, CornerRadius = new CornerRadius(compact ? 9 : 8), ClipToBounds = true,
            Background = Ui.Brush(compact ? "#cfcbdf" : "#d5cae1"),
            BorderBrush = Ui.Brush(compact ? "#a99ab0" : "#907ca6"), BorderThickness = new Thickness(1)
        };
    }


    public static void ApplyDialog(Window dialog, string title, int width, int height,
        Control content, Control? titleIcon = null, bool captionOnly = false, bool resizable = false)
    {
        // Ui.Apply runs first, so the startup location, resize flag and background set after it
        // take precedence.
        Ui.Apply(dialog, title, width, height);
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.CanResize = resizable;
        // Keeps the window surface outside the frame's rounded corners from being painted.
        dialog.Background = Brushes.Transparent;
        // Owned dialogs use the compact frame without a minimise button; without an icon
        // only the caption is shown.
        dialog.Content = Frame(dialog, content, title, false, true, titleIcon,
            false, captionOnly || titleIcon == null);
    }

    public static void ButtonSurface(Button button, bool preserveBackground = false)
    {
        button.UseLayoutRounding = true;
        // Border brush, thickness and corner radius follow the button through template bindings.
        // The background is deliberately not bound, because Update sets it.
        button.Template = new FuncControlTemplate<Button>((Button owner, Avalonia.Controls.INameScope _)
            => new Border
            {
                Child = new ContentPresenter
                {
                    [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                    [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                    [!ContentPresenter.PaddingProperty] = new TemplateBinding(Button.PaddingProperty),
                    [!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
                    [!ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty),
                    RecognizesAccessKey = true
                },
                [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                [!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                [!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty)
            }
            .With(border => ((Avalonia.AvaloniaObject)owner).PropertyChanged += (_, change) =>
            {
                // Any change in background, press, pointer-over or effective enabled state
                // recomputes the surface.
                if (change.Property == TemplatedControl.BackgroundProperty
                    || change.Property == Button.IsPressedProperty
                    || change.Property == InputElement.IsPointerOverProperty
                    || change.Property == InputElement.IsEffectivelyEnabledProperty)
                    Update(border, owner, preserveBackground);
            })
            .With(border => Update(border, owner, preserveBackground)));
    }

    /// <summary>
    /// Example: an enabled button that is both hovered and pressed gets Pressed, because press is
    /// tested first. A disabled button, or one with preserve set, always shows its own Background.
    /// </summary>
    private static void Update(Border border, Button owner, bool preserve)
    {
        border.Background = owner.IsEffectivelyEnabled && !preserve
            ? owner.IsPressed ? Pressed : owner.IsPointerOver ? Hover : owner.Background
            : owner.Background;
        // The child is the template's ContentPresenter; disabled content is drawn at 55% opacity.
        border.Child!.Opacity = owner.IsEffectivelyEnabled ? 1 : .55;
    }

    /// <summary>Transparent task-button wrapper; gives machined keys their uniform 6 px gap.</summary>
    public static StackPanel Actions(params Control[] buttons)
    {
        // Places the keys in one row, six pixels apart and pushed to the right edge.
        return Ui.Row(buttons).With(panel =>
        {
            panel.Spacing = 6;
            panel.HorizontalAlignment = HorizontalAlignment.Right;
        });
    }

    private static readonly IBrush CheckEdge = Ui.Brush("#827489");
    private static readonly IBrush CheckFocus = Ui.Brush("#79538f");
    /// <summary>
    /// Built only from horizontal and vertical steps, so the tick stays pixel-aligned when drawn at
    /// 9×8.
    /// </summary>
    private static readonly Geometry Tick = Geometry.Parse(
        "M0 4H2V5H3V6H4V5H5V4H6V3H7V2H8V1H9V3H8V4H7V5H6V6H5V7H4V8H3V7H2V6H1V5H0Z");

    public static CheckBox Check(string caption, bool value = false)
    {
        var check = new CheckBox
        {
            Content = caption,
            IsChecked = value,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinHeight = 17,
            Padding = new Thickness(0),
            Template = new FuncControlTemplate<CheckBox>((control, _) =>
            {
                var mark = new Path { Data = Tick, Fill = Ui.Ink, Width = 9, Height = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center };
                var square = new Border
                {
                    Width = 13, Height = 13, BorderThickness = new Thickness(1),
                    Background = Brushes.White, Child = mark,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var label = Ui.PixelText(caption, 11, false);
                label.VerticalAlignment = VerticalAlignment.Center;
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("13,*"), ColumnSpacing = 5,
                    Height = 17, Background = Brushes.Transparent
                };
                grid.Add(square, 0, 0);
                grid.Add(label, 0, 1);
                void refresh()
                {
                    // The tick shows only for true, so an indeterminate (null) state looks the
                    // same as unchecked.
                    mark.IsVisible = control.IsChecked == true;
                    // Hover and keyboard focus both switch the square to the focus colour.
                    square.BorderBrush = control.IsPointerOver || control.IsFocused
                        ? CheckFocus : CheckEdge;
                    square.Background = control.IsPressed ? Ui.Lilac : Brushes.White;
                    // A disabled check box is drawn at 58% opacity.
                    grid.Opacity = control.IsEffectivelyEnabled ? 1 : .58;
                }
                control.PropertyChanged += (_, change) =>
                {
                    if (change.Property == ToggleButton.IsCheckedProperty
                        || change.Property == InputElement.IsPointerOverProperty
                        || change.Property == InputElement.IsFocusedProperty
                        || change.Property == Button.IsPressedProperty
                        || change.Property == InputElement.IsEffectivelyEnabledProperty)
                        refresh();
                };
                // The first call matches the initial IsChecked value before any property change
                // fires.
                refresh();
                return grid;
            })
        };
        // Screen readers get the caption as the name, since the visible text is not the Content.
        AutomationProperties.SetName(check, caption);
        return check;
    }

    /// <summary>A bold key with an enamel gradient, used for dialog actions.</summary>
    public static Button Key(string text) => Ui.Button(text).With(button =>
    {
        button.Background = Enamel("#ffffff", "#f4eef8", "#d8cce4");
        button.BorderBrush = Ui.Brush("#a592b0");
        button.FontWeight = FontWeight.Bold;
        button.BorderThickness = new Thickness(1);
        button.Padding = new Thickness(6, 2);
        // WindowButton lowers this minimum for title-bar keys.
        button.MinHeight = 22;
    });

    private static Button WindowButton(string label, string name, System.Action click,
        bool compact)
    {
        // Compact frames delegate to RosterIcons, marking the button as close when its label is
        // "×".
        if (compact) return RosterIcons.CaptionButton(name, label == "×", click);
        var button = Key(label).With(control =>
        {
            control.Width = 21;
            // MinHeight must also be lowered to 19; otherwise Key's minimum of 22 would override
            // the fixed height.
            control.Height = control.MinHeight = 19;
            control.Padding = new Thickness(0);
            control.HorizontalContentAlignment = HorizontalAlignment.Center;
            control.VerticalContentAlignment = VerticalAlignment.Center;
        });
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }
}
