/*
 * Keeps a window hue between 0 and 360 in a small state file, and provides a dialog for choosing
 * it with a hue slider or eight preset buttons. The slider's positions are hues sampled from a
 * track bitmap, so each position maps to a track pixel's hue. Every change is passed straight to
 * ThemeTone.Apply as a live preview. Saving writes ThemeTone.Hue through ThemeSettings; closing
 * any other way reapplies the hue captured when the dialog opened.
 */
using LostikPreview;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BelvaRen;

internal sealed class ThemeSettings
{
    private readonly string path;

    public ThemeSettings(string? stateDirectory) =>
        path = Path.Combine(
            stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaRen"),
            "theme");

    /// <summary>
    /// NumberStyles.None rejects signs and surrounding whitespace. Any unparsable or out-of-range
    /// content, or an I/O or access error, yields 270, the same default the reset menu item uses.
    /// </summary>
    public int Load()
    {
        try
        {
            return int.TryParse(File.ReadAllText(path), NumberStyles.None, CultureInfo.InvariantCulture, out var hue) && hue is >= 0 and <= 360
                ? hue : 270;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return 270;
        }
    }

    public void Save(int hue)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a uniquely named temp file and then moving it over the target replaces the
        // theme file in one step. The finally block removes the temp file only when the move did
        // not happen. Errors still reach the caller.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, hue.ToString(CultureInfo.InvariantCulture));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

internal sealed class ColorSettings : Window
{
    private static readonly (string Name, int Hue)[] presets =
    {
        ("Янтарный", 32), ("Красный", 0), ("Розовый", 318), ("Синий", 218),
        ("Голубой", 190), ("Серебряный", 360), ("Зелёный", 104), ("Жёлтый", 55)
    };
    private bool saved;
    private bool adjusting;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the hue that was in
    /// effect before Preview(previous) and any user change.
    /// </summary>
    private readonly int previous = ThemeTone.Hue;

    public ColorSettings(ThemeSettings settings)
    {
        var hues = ReadTrack();
        var slider = HueSlider(hues.Length - 1);
        // The slider value is an index into hues. The adjusting flag skips this when Preview moves
        // the slider, so an exact preset hue is not replaced by the nearest sampled track hue.
        slider.PropertyChanged += (_, args) =>
        {
            if (args.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty && !adjusting)
                ThemeTone.Apply(hues[(int)Math.Round(slider.Value)]);
        };
        void Preview(int hue)
        {
            ThemeTone.Apply(hue);
            adjusting = true;
            // Picks the track index with the smallest circular hue distance. For track hue 350 and
            // target 10: (350 - 10 + 540) % 360 - 180 = -20, a distance of 20 rather than 340. The
            // +540 keeps the dividend positive for hues from 0 to 360.
            slider.Value = Enumerable.Range(0, hues.Length).MinBy(index =>
                Math.Abs((hues[index] - hue + 540) % 360 - 180));
            adjusting = false;
        }
        Preview(previous);

        var grid = new Grid
        {
            RowDefinitions = new("Auto,Auto"), ColumnDefinitions = new("Auto,Auto,Auto,Auto"),
            RowSpacing = 8, ColumnSpacing = 6, HorizontalAlignment = HorizontalAlignment.Center
        };
        for (var i = 0; i < presets.Length; i++)
        {
            var (name, hue) = presets[i];
            // i / 4 and i % 4 place the eight presets into the grid's two rows of four columns.
            Ui.Add(grid, RosterIcons.Preset(name, i + 1, () => Preview(hue)), i / 4, i % 4);
        }

        var errorText = Ui.Text("", 11, false, Ui.Link);
        var saveButton = RosterIcons.DialogAction("Сохранить", 90);
        saveButton.Click += (_, _) =>
        {
            // saved is set before Close so the Closed handler does not revert. On failure, the
            // dialog stays open and shows the message.
            try { settings.Save(ThemeTone.Hue); saved = true; Close(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { errorText.Text = "Не удалось сохранить цвет."; }
        };
        var cancelButton = RosterIcons.DialogAction("Отмена", 90);
        cancelButton.IsCancel = true;
        cancelButton.Click += (_, _) => Close();
        var resetItem = new MenuItem { Header = "По умолчанию" };
        resetItem.Click += (_, _) => Preview(270);
        slider.ContextMenu = new ContextMenu { Items = { resetItem } };
        ToolTip.SetTip(slider, "Оттенок окна. Цвет по умолчанию — в контекстном меню.");
        var form = new Canvas();
        void Add(Control control, int x, int y)
        {
            Canvas.SetLeft(control, x);
            Canvas.SetTop(control, y);
            form.Children.Add(control);
        }
        Add(Ui.Text("Цвет", 11, false), 12, 5);
        Add(slider, 13, 20);
        Add(Ui.Text("Предустановленные цвета", 11, false), 12, 47);
        Add(grid, 14, 68);
        Add(errorText, 12, 127);
        Add(saveButton, 13, 149);
        Add(cancelButton, 114, 149);
        Ui.Apply(this, "Настройки цвета", 220, 212);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = Brushes.Transparent;
        Content = DeskChrome.Frame(this, form, Title, true, true, RosterIcons.Picture("color-title", 18));
        KeyDown += (_, args) => { if (args.Key == Avalonia.Input.Key.Escape) { args.Handled = true; Close(); } };
        // Escape, Cancel, the frame's close, and any other path that closes without saving all
        // restore the starting hue.
        Closed += (_, _) => { if (!saved) ThemeTone.Apply(previous); };
    }

    private static int[] ReadTrack()
    {
        using var stream = Avalonia.Platform.AssetLoader.Open(RosterIcons.AssetUri("tb_color_empty"));
        using var bitmap = SKBitmap.Decode(stream);
        // Samples 177 pixels, starting at x = 8, along the bitmap's middle row. This assumes the
        // image is at least 185 pixels wide. A hue that rounds to 360 wraps to 0. The array length
        // gives the slider its maximum of 176.
        return Enumerable.Range(8, 177).Select(x =>
        {
            var color = bitmap.GetPixel(x, bitmap.Height / 2);
            return (int)Math.Round(new Avalonia.Media.Color(color.Alpha, color.Red, color.Green, color.Blue).ToHsl().H) % 360;
        }).ToArray();
    }

    private static Slider HueSlider(int maximum)
    {
        var slider = new Slider
        {
            Minimum = 0, Maximum = maximum, SmallChange = 1, LargeChange = 8,
            Width = 192, Height = 19, HorizontalAlignment = HorizontalAlignment.Center
        };
        AutomationProperties.SetName(slider, "Оттенок окна");
        
        Image? thumbImage = null;
        IPointer? dragging = null;
        Avalonia.Controls.Primitives.Thumb? thumbControl = null;
        void Refresh() { if (thumbImage != null) thumbImage.Source = RosterIcons.Get(
            dragging != null ? "tb_color_thumb_p" : thumbControl?.IsPointerOver == true ? "tb_color_thumb_h" : "tb_color_thumb_d"); }
        // Maps the pointer position to a value, treating the 15-pixel thumb as an offset of 7.5 at
        // each end. At width 192 the travel is 177, so x = 7.5 gives 0 and x = 184.5 gives 176.
        void Drag(PointerEventArgs args)
        {
            var travel = slider.Bounds.Width - 15;
            if (travel > 0)
                slider.Value = Math.Round(Math.Clamp((args.GetPosition(slider).X - 7.5) / travel, 0, 1) * maximum);
        }
        // Registered for the tunnel phase so it runs before the track and thumb handle the press.
        // The pressing pointer is captured so moves and the release keep arriving while it drags
        // outside the slider.
        slider.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            if (!args.GetCurrentPoint(slider).Properties.IsLeftButtonPressed || dragging != null) return;
            dragging = args.Pointer;
            dragging.Capture(slider);
            slider.Focus();
            Drag(args);
            Refresh();
            args.Handled = true;
        }, RoutingStrategies.Tunnel);
        slider.PointerMoved += (_, args) => { if (Equals(args.Pointer, dragging)) Drag(args); };
        slider.PointerReleased += (_, args) =>
        {
            if (!Equals(args.Pointer, dragging)) return;
            Drag(args);
            // Releasing capture raises PointerCaptureLost. That handler clears dragging and resets
            // the thumb image, both for this release and for capture taken away by anything else.
            args.Pointer.Capture(null);
            args.Handled = true;
        };
        slider.PointerCaptureLost += (_, _) => { dragging = null; Refresh(); };
        
        slider.Template = new FuncControlTemplate<Slider>((owner, scope) =>
        {
            var thumb = new Avalonia.Controls.Primitives.Thumb { Width = 15, Height = 15 };
            thumb.Template = new FuncControlTemplate<Avalonia.Controls.Primitives.Thumb>((part, _) =>
            {
                // The thumb's control and image are stored in the enclosing closure so Refresh can
                // swap the pressed, hover and default pictures.
                thumbControl = part;
                thumbImage = RosterIcons.Picture("tb_color_thumb_d", 15);
                part.PointerEntered += (_, _) => Refresh();
                part.PointerExited += (_, _) => Refresh();
                return thumbImage;
            });
            var track = new Avalonia.Controls.Primitives.Track
            {
                Name = "PART_Track", Thumb = thumb, Minimum = 0, Maximum = maximum,
                Orientation = Orientation.Horizontal, ViewportSize = double.NaN
            };
            track.Bind(Avalonia.Controls.Primitives.Track.ValueProperty,
                new Avalonia.Data.Binding("Value") { Source = owner, Mode = Avalonia.Data.BindingMode.TwoWay });
            // The track is registered under PART_Track so the Slider finds it as its template
            // part. The two-way binding keeps the track and Slider.Value in step.
            scope.Register(track.Name, track);
            var image = new Image
            {
                Source = RosterIcons.Get("tb_color_empty"), Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            // The transparent background makes the whole area hit-testable. The track image is
            // excluded from hit testing so presses reach the slider's handlers.
            return new Grid { Background = Brushes.Transparent, Children = { image, track } };
        });
        return slider;
    }
}
