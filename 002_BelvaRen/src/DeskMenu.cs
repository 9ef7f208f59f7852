using Avalonia.Controls;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using BelvaRen;
using LostikPreview;

namespace BelvaRen;

/// <summary>Context menus, menu items and icon keys for the desktop.</summary>
internal static class DeskMenu
{
    public static Image Icon(string name, int size = 16) => new()
    {
        Source = Art.Get(name), Width = size, Height = size,
        Stretch = Avalonia.Media.Stretch.Uniform,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
    };

    /// <summary>One menu item with an optional icon and a click action.</summary>
    public static MenuItem Item(string label, string? icon, System.Action click,
        bool enabled = true) => new MenuItem
    {
        Header = label,
        Icon = icon is null ? null : Icon(icon),
        FontFamily = Ui.Font, FontSize = 11,
        IsEnabled = enabled, MinHeight = 21
    }.With(item => item.Click += (_, _) => click());

    /// <summary>Check item: its state flips on each click and is passed to the callback.</summary>
    public static MenuItem Toggle(string label, bool enabled, System.Action<bool> change) => new MenuItem
    {
        Header = label, ToggleType = MenuItemToggleType.CheckBox, IsChecked = enabled,
        FontFamily = Ui.Font, FontSize = 11, MinHeight = 21
    }.With(item => item.Click += (_, _) =>
    {
        // The state is held in the captured parameter, so the item tracks its own value after
        // creation; changes made to IsChecked elsewhere are not read back.
        enabled = !enabled;
        item.IsChecked = enabled;
        change(enabled);
    });

    /// <summary>A menu below the anchor, left edges aligned.</summary>
    public static void Show(Control anchor, params Control[] items)
        => Open(anchor, PlacementMode.BottomEdgeAlignedLeft, items);

    /// <summary>A menu opened at the mouse pointer, for context-sensitive controls.</summary>
    public static ContextMenu ShowAtPointer(Control anchor, params Control[] items)
        => Open(anchor, PlacementMode.Pointer, items);

    /// <summary>A menu below the anchor whose right edge is aligned to it.</summary>
    internal static ContextMenu ShowRightAligned(Control anchor, params Control[] items)
        => Open(anchor, PlacementMode.BottomEdgeAlignedRight, items);

    /// <summary>
    /// Builds the menu and opens it at once on the anchor; the returned menu lets a caller close it
    /// later.
    /// </summary>
    private static ContextMenu Open(Control anchor, PlacementMode placement, Control[] items)
    {
        var menu = Create(anchor, placement, items);
        menu.Open(anchor);
        return menu;
    }

    /// <summary>
    /// Creates the menu unopened with the shared colours and font; items are added in the given
    /// order.
    /// </summary>
    public static ContextMenu Create(Control anchor, PlacementMode placement,
        params Control[] items)
    {
        var menu = new ContextMenu
        {
            Placement = placement,
            PlacementTarget = anchor,
            Background = Ui.Brush("#faf6fc"), Foreground = Ui.Ink,
            BorderBrush = Ui.Brush("#9a85a9"), BorderThickness = new Avalonia.Thickness(1),
            Padding = new Avalonia.Thickness(2), FontFamily = Ui.Font, FontSize = 12
        };
        foreach (var item in items) menu.Items.Add(item);
        return menu;
    }

    /// <summary>Key showing an icon, optionally with its label; the label also names it and is its tooltip.</summary>
    public static Button Key(string label, string icon, System.Action action,
        bool iconOnly = false)
        => DeskChrome.Key(label).With(button =>
        {
            // Icon-only keys get a 3 px padding; the label still serves as the accessible name and
            // tooltip, so the key stays identifiable without visible text.
            button.Content = iconOnly
                ? Icon(icon)
                : Ui.Row(Icon(icon), Ui.Text(label, 12));
            if (iconOnly) button.Padding = new Avalonia.Thickness(3);
            Avalonia.Automation.AutomationProperties.SetName(button, label);
            ToolTip.SetTip(button, label);
            button.Click += (_, _) => action();
        });
}
