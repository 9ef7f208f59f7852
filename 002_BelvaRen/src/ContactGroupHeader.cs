using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using static BelvaRen.Ui;

namespace BelvaRen;

// Collapsible roster group header. Tapping anywhere on the header toggles the
// group; the triangle only indicates the current state.
internal sealed class ContactGroupHeader: ListBoxItem {
  private static readonly IBrush SelectedPaper = Brush("#d9d9d9");
  private static readonly IBrush SelectedInk = Brush("#404040");
  private static readonly IBrush OnlineInk = Brush("#007f00");

  private readonly Border surface;
  private readonly Image arrow;
  private readonly TextBlock label;
  private readonly TextBlock online;
  private readonly TextBlock suffix;

  public bool Collapsed { get; private set; }

  public ContactGroupHeader(Action<ContactGroupHeader> toggle) {
    // Terminal row: 19px tall, no padding, triangle flush; the title keeps its indent.
    Height = 19;
    Padding = new Thickness(0);
    HorizontalContentAlignment = HorizontalAlignment.Stretch;
    AlignText(this);
    // MS Sans Serif is ANSI-charset; the retired GDI renderer drew this header in bold.
    label = PixelText("", 11, bold: true, Brushes.Black);
    online = PixelText("", 11, bold: true, OnlineInk);
    suffix = PixelText("", 11, bold: true, Brushes.Black);
    var inner = new StackPanel {
      Orientation = Orientation.Horizontal,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(14, 0, 4, 0),
      Children = { label, online, suffix },
    };
    // The old renderer painted the glyph beyond its client rect (Windows clips at
    // the client area). Offset without layout participation and keep the control clipped.
    arrow = new Image { Width = 16, Height = 16, Stretch = Stretch.None };
    // The negative offset pushes the glyph past the left edge. The Canvas does not take part in
    // layout and the border clips, so the part beyond the edge is cut off.
    Canvas.SetLeft(arrow, -3);
    Canvas.SetTop(arrow, 1);
    // Hit testing is off so taps reach the item and toggle the group.
    var overflow = new Canvas { IsHitTestVisible = false, Children = { arrow } };
    surface = new Border {
      Child = new Grid { Children = { overflow, inner } },
      ClipToBounds = true,
    };
    Template = new FuncControlTemplate<ListBoxItem>((_, _) => surface);
    PropertyChanged += (_, args) => {
      if (args.Property == IsSelectedProperty) {
        PaintSelection();
      }
    };
    // Toggling is left to the owner through the callback; the header only reflects state when
    // SetCollapsed is called.
    Tapped += (_, _) => toggle(this);
    // SetCollapsed sets the arrow image and the accessible name, both of which would otherwise
    // start out empty.
    SetCollapsed(false);
    PaintSelection();
  }

  public void SetCounts(string title, int total, int? onlineCount = null) {
    if (onlineCount is { } present) {
      // The online count is split into its own block so only the number takes the green ink, for
      // example "Друзья (" + "3" + "/10)".
      label.Text = title + " (";
      online.Text = present.ToString();
      suffix.Text = $"/{total})";
    } else {
      label.Text = $"{title} ({total})";
      // Without an online count only the plain total is shown, and the other two blocks are
      // emptied so the screen-reader name holds no stale numbers.
      online.Text = suffix.Text = "";
    }
    online.IsVisible = suffix.IsVisible = onlineCount.HasValue;
    UpdateAutomationName();
  }

  public void SetCollapsed(bool collapsed) {
    Collapsed = collapsed;
    arrow.Source = RosterIcons.Get(collapsed ? "contact-group-collapsed" : "contact-group-expanded");
    UpdateAutomationName();
  }

  private void UpdateAutomationName() {
    var state = Collapsed ? "свёрнуто" : "развёрнуто";
    // The name is assembled from the same three blocks that are shown, plus the Russian collapsed
    // or expanded state, so it must be refreshed whenever the counts or the state change.
    AutomationProperties.SetName(this, $"{label.Text}{online.Text}{suffix.Text}, {state}");
  }

  private void PaintSelection() {
    surface.Background = IsSelected ? SelectedPaper : Brushes.White;
    label.Foreground = suffix.Foreground = IsSelected ? SelectedInk : Brushes.Black;
    // Selection turns the green online count grey too, so the whole header reads in one colour.
    online.Foreground = IsSelected ? SelectedInk : OnlineInk;
  }
}
