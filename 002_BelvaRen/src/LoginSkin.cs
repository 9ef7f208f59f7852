/*
 * Builds the sign-in window's pieces. Input makes the bare text fields and Row pairs each one with
 * a caption. Row puts the field in a frame that recolours on focus and fixes the caption column's
 * width. Remember indents its check box by the same caption width plus gap, so it starts where the
 * fields do. Layout stacks a 64px header holding the LoginWordmark above the padded field area.
 * LoginWordmark draws fixed vector shapes at a fixed 232×64 size and fills the logo's shape with
 * the same ink.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LostikPreview;

namespace BelvaRen;

/// The sign-in window's captions and fields aligned on one column.
static class LoginSkin
{
    /// <summary>
    /// Row's grid and Remember's margin both use these two values. Changing one keeps the check box
    /// aligned with the fields: 69 + 8 = 77px.
    /// </summary>
    const int LabelWidth = 69, ColumnGap = 8;
    static readonly IBrush FieldEdge = Ui.Brush("#ada0b4");
    static readonly IBrush FocusEdge = Ui.Brush("#79538f");

    public static TextBox Input(string name)
    {
        var input = Ui.Input("");
        input.FontFamily = Ui.Font;
        input.FontSize = 12;
        // MinHeight is set to the same 22px so the field cannot shrink below its height. The field
        // draws no border of its own because Row's Border provides the frame.
        input.Height = input.MinHeight = 22;
        input.Padding = new Thickness(4, 1);
        input.Background = Brushes.White;
        input.BorderThickness = new Thickness(0);
        input.VerticalContentAlignment = VerticalAlignment.Center;
        // Gives the field an accessible name, since its visible caption is a separate TextBlock in
        // Row.
        AutomationProperties.SetName(input, name);
        Ui.AlignText(input);
        return input;
    }

    /// One field line: a right-aligned caption and the framed field, whose
    /// frame changes colour while it has focus.
    public static Grid Row(string caption, TextBox field)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"{LabelWidth},*"),
            ColumnSpacing = ColumnGap
        };
        var label = Ui.PixelText(caption);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.HorizontalAlignment = HorizontalAlignment.Right;
        var edge = new Border { Child = field, BorderBrush = FieldEdge,
            BorderThickness = new Thickness(1) };
        // Each row's handler captures its own Border. Every property change arrives here, so the
        // handler acts only on IsFocused changes.
        field.PropertyChanged += (_, change) =>
        {
            if (change.Property == InputElement.IsFocusedProperty)
                edge.BorderBrush = field.IsFocused ? FocusEdge : FieldEdge;
        };
        Ui.Add(row, label, 0, 0);
        Ui.Add(row, edge, 0, 1);
        return row;
    }

    /// The remember-me check box, aligned to the fields.
    public static CheckBox Remember()
    {
        var box = DeskChrome.Check("Запомнить вход", SavedSignIn.IsSupported);
        // The box is hidden when SavedSignIn.IsSupported is false, and the same flag is passed to
        // DeskChrome.Check.
        box.IsVisible = SavedSignIn.IsSupported;
        box.Margin = new Thickness(LabelWidth + ColumnGap, 0, 0, 0);
        return box;
    }

    /// A 64px wordmark header above the padded field area.
    public static Control Layout(Control fields)
    {
        var header = new Border
        {
            Height = 64,
            Background = DeskChrome.Enamel("#fdf9ff", "#f0e7f6", "#ddd0e9"),
            BorderThickness = new Thickness(0, 1),
            BorderBrush = Ui.Brush("#b6a5c7"),
            Child = new LoginWordmark
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        return new StackPanel { Children =
        {
            header,
            new Border
            {
                Background = Ui.Brush("#f5eff7"),
                Padding = new Thickness(23, 14, 25, 14),
                Child = fields
            }
        } };
    }
}

/// The Lostik wordmark drawn as vector artwork, with the logo masked in ink.
sealed class LoginWordmark : Control
{
    /// <summary>
    /// Two open strokes, one along the top and one along the bottom, each running from x 6 to 226.
    /// They are drawn with the pen only, with no fill.
    /// </summary>
    static readonly Geometry frame =
        Geometry.Parse("M6 20V6H226V20M6 48V58H226V48");
    static readonly Geometry letters = Geometry.Parse(
        "M16 15h12v3h-12zM25 18h3v3h-3zM25 21h3v3h-3zM25 24h3v3h-3zM25 27h3v3h-3zM25 30h3v3h-3zM25 33h3v3h-3zM25 36h3v3h-3zM25 39h3v3h-3zM25 42h3v3h-3zM16 45h24v3h-24z " +
        "M52 27h12v3h-12zM49 30h3v3h-3zM64 30h3v3h-3zM49 33h3v3h-3zM64 33h3v3h-3zM49 36h3v3h-3zM64 36h3v3h-3zM49 39h3v3h-3zM64 39h3v3h-3zM49 42h3v3h-3zM64 42h3v3h-3zM52 45h12v3h-12z " +
        "M82 27h15v3h-15zM79 30h3v3h-3zM79 33h3v3h-3zM82 36h12v3h-12zM94 39h3v3h-3zM94 42h3v3h-3zM79 45h15v3h-15z " +
        "M115 21h3v3h-3zM115 24h3v3h-3zM109 27h18v3h-18zM115 30h3v3h-3zM115 33h3v3h-3zM115 36h3v3h-3zM115 39h3v3h-3zM115 42h3v3h-3zM124 42h3v3h-3zM118 45h6v3h-6z " +
        "M145 15h3v3h-3zM142 27h6v3h-6zM145 30h3v3h-3zM145 33h3v3h-3zM145 36h3v3h-3zM145 39h3v3h-3zM145 42h3v3h-3zM139 45h18v3h-18z " +
        "M169 15h6v3h-6zM172 18h3v3h-3zM172 21h3v3h-3zM172 24h3v3h-3zM172 27h3v3h-3zM181 27h6v3h-6zM172 30h3v3h-3zM178 30h3v3h-3zM172 33h6v3h-6zM172 36h6v3h-6zM172 39h3v3h-3zM178 39h3v3h-3zM172 42h3v3h-3zM181 42h3v3h-3zM169 45h6v3h-6zM181 45h6v3h-6z");
    static readonly IBrush ink = new SolidColorBrush(Color.Parse("#713f50"));
    static readonly Pen outline = new(ink, 1);
    /// <summary>
    /// Stretch.None keeps the logo image at its natural size inside the mask rectangle.
    /// </summary>
    static readonly ImageBrush star = new(LostikIcons.Get(BrandIcon.Logo))
    {
        Stretch = Stretch.None
    };

    /// <summary>
    /// Always asks for 232×64, whatever space is offered. The height matches the 64px header in
    /// LoginSkin.Layout.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(232, 64);

    public override void Render(DrawingContext context)
    {
        context.DrawGeometry(null, outline, frame);
        context.DrawGeometry(ink, outline, letters);
        var canvas = new Rect(200, 14, 16, 16);
        // The 16×16 rectangle at (200,14) is filled with ink only where the logo image is opaque,
        // so the logo appears in ink. Disposing the using scope pops the mask.
        using (context.PushOpacityMask(star, canvas)) context.FillRectangle(ink, canvas);
    }
}
