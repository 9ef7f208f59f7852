/*
 * Builds the tray icon's native menu and, on Windows, the application styles that draw it. The
 * constructor fills a root menu with an open item, a mail-check item, a status submenu built from
 * StatusMenu.MenuEntries, and an exit item, with disabled Section items as group headings. Update
 * then enables or disables items from session state and a per-choice predicate. StyleWindowsMenu
 * replaces the flyout presenter and MenuItem templates so that each row is built by CreateRow,
 * which turns Section items into captioned lines and other items into icon, label and optional
 * submenu popup, repainted whenever the hover, focus, enabled or submenu state changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;
using PopupPositioning = Avalonia.Controls.Primitives.PopupPositioning;

namespace BelvaRen;

/// <summary>Меню значка в трее: открыть программу, проверить почту, выбрать статус
/// из общих StatusChoice и выйти.</summary>
sealed class TrayStatusMenu
{
    public NativeMenu Menu { get; } = new();
    private readonly NativeMenuItem inbox;
    private readonly NativeMenuItem status;
    /// <summary>
    /// Pairs each status item with its choice so Update can ask the predicate per choice;
    /// separators and sections are never added here.
    /// </summary>
    private readonly List<(NativeMenuItem Item, StatusChoice Choice)> choices = [];

    public TrayStatusMenu(Action open, Action checkMail, Action exit, Action<StatusChoice> choose)
    {
        var sub = new NativeMenu();
        foreach (StatusChoice? choice in StatusMenu.MenuEntries())
        {
            if (choice is null)
            {
                // On Windows a null entry becomes a captionless Section, which SectionRow draws as
                // a plain line in the custom template; other platforms get a native separator.
                sub.Items.Add(OperatingSystem.IsWindows() ? new Section(null) : new NativeMenuItemSeparator());
                continue;
            }
            var c = choice;
            var item = ActionItem(choice.Label, StatusMenu.Icon(choice), () => choose(c));
            choices.Add((item, choice));
            sub.Items.Add(item);
        }

        inbox = ActionItem("Проверить почту", RosterIcons.Get("tray-check-mail"), checkMail);
        status = new NativeMenuItem("Мой статус") { Menu = sub };

        Menu.Items.Add(ActionItem("Открыть Lostik", RosterIcons.Get("tray-open"), open));
        Menu.Items.Add(new Section("Почта"));
        Menu.Items.Add(inbox);
        Menu.Items.Add(new Section("Статус"));
        Menu.Items.Add(status);
        Menu.Items.Add(new Section("Выход"));
        Menu.Items.Add(ActionItem("Выход из программы", RosterIcons.Get("exit"), exit));
    }

    public void Update(bool inSession, Func<StatusChoice, bool> canChoose)
    {
        // Out of session both the mail item and the whole status submenu are disabled.
        inbox.IsEnabled = status.IsEnabled = inSession;
        foreach (var (item, choice) in choices)
        {
            // With inSession false, the short-circuit skips canChoose, so the predicate is only
            // asked during a session.
            item.IsEnabled = inSession && canChoose(choice);
        }
    }

    private static NativeMenuItem ActionItem(string title, Avalonia.Media.Imaging.Bitmap icon, Action action)
    {
        var item = new NativeMenuItem(title) { Icon = icon };
        // The sender and event arguments are ignored; the captured action runs on every click.
        item.Click += (_, _) => action();
        return item;
    }

    internal const int Width = 177;
    private const int RowHeight = 21;

    /// <summary>Стиль всплывающего меню для Windows: светлая рамка, выделение строк
    /// и подменю.</summary>
    internal static void StyleWindowsMenu(Application app)
    {
        // The style targets every MenuFlyoutPresenter in the application; the root frame uses
        // Width, while submenus build their own 151-wide frame in CreateRow.
        app.Styles.Add(new Style(x => x.OfType<MenuFlyoutPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<MenuFlyoutPresenter>((owner, scope) =>
                        Frame(Presenter(owner, scope, new Thickness(2, 1, 2, 0)), Width))),
            },
        });

        app.Styles.Add(new Style(x => x.OfType<MenuFlyoutPresenter>().Descendant().OfType<MenuItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<MenuItem>(CreateRow)),
            },
        });

        // Недоступные пункты не становятся прозрачными: их затеняет цвет подписи.
        app.Styles.Add(new Style(x => x.OfType<MenuFlyoutPresenter>().Descendant()
                .OfType<MenuItem>().Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1.0) },
        });
    }

    private static Control CreateRow(MenuItem item, INameScope scope)
    {
        // Items not backed by a NativeMenuItem fall back to a bare presenter of their header.
        if (item.DataContext is not NativeMenuItem data)
        {
            return new ContentPresenter { Content = item.Header };
        }
        if (data is Section heading)
        {
            return SectionRow(heading.Caption);
        }

        // A null header becomes an empty label rather than failing.
        var label = StatusMenu.Label(data.Header ?? "");
        var row = new Grid { Height = RowHeight, Background = Brushes.Transparent };
        var arrow = new Path
        {
            Data = Geometry.Parse("M0,0 L4,4 0,8 Z"),
            Fill = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 6, 0),
        };

        if (data.Icon is not null)
        {
            row.Children.Add(new Image
            {
                Width = 16,
                Height = 16,
                Stretch = Stretch.None,
                Source = data.Icon,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                // В подменю отступ иконки на 1 px меньше.
                Margin = new Thickness(data.Parent?.Parent is not null ? 2 : 3, 0, 0, 0),
            });
        }
        // The 25 px left margin clears the 16 px icon and its 2–3 px offset; 8 px is used without
        // an icon, and the right 13 px leaves room for the arrow.
        label.Margin = new Thickness(data.Icon is not null ? 25 : 8, 0, 13, 0);
        row.Children.Add(label);

        if (data.Menu is not null)
        {
            row.Children.Add(arrow);
            // The submenu opens beside the item's right edge, aligned with its top and pulled 3 px
            // left; if there is no room it flips to the other side and slides vertically.
            var popup = new Popup
            {
                Name = "PART_Popup",
                PlacementTarget = item,
                Placement = PlacementMode.RightEdgeAlignedTop,
                PlacementConstraintAdjustment =
                    PopupPositioning.PopupPositionerConstraintAdjustment.FlipX
                    | PopupPositioning.PopupPositionerConstraintAdjustment.SlideY,
                HorizontalOffset = -3,
                Child = Frame(Presenter(item, scope, new Thickness(2)), 151),
            };
            // The two-way binding keeps the popup's open state and the item's IsSubMenuOpen in
            // step, so closing either one closes the other.
            popup.Bind(Popup.IsOpenProperty,
                new Avalonia.Data.Binding(nameof(MenuItem.IsSubMenuOpen))
                {
                    Source = item,
                    Mode = Avalonia.Data.BindingMode.TwoWay,
                });
            // The popup and presenter are registered in the template's name scope under their part
            // names, so the templated MenuItem can find them by name.
            scope.Register(popup.Name, popup);
            row.Children.Add(popup);
        }

        void Paint()
        {
            // A row is highlighted only when enabled and hovered, keyboard-focused or showing its
            // submenu; a disabled row stays transparent even under the pointer.
            var open = item.IsEffectivelyEnabled &&
                (item.IsPointerOver || item.IsKeyboardFocusWithin || item.IsSubMenuOpen);
            label.Foreground = item.IsEffectivelyEnabled ? Brushes.Black : StatusMenu.Paint("#a0a0a0");
            row.Background = open ? StatusMenu.Paint("#ffdfbf") : Brushes.Transparent;
            arrow.Fill = open ? Brushes.White : Brushes.Black;
        }

        // Each built row subscribes its own handler and repaints only for the four properties
        // Paint reads.
        item.PropertyChanged += (_, args) =>
        {
            if (args.Property == InputElement.IsEffectivelyEnabledProperty ||
                args.Property == InputElement.IsPointerOverProperty ||
                args.Property == InputElement.IsKeyboardFocusWithinProperty ||
                args.Property == MenuItem.IsSubMenuOpenProperty)
                Paint();
        };
        // Paints once up front so the first frame reflects the current state before any property
        // changes.
        Paint();
        return row;
    }

    private static ItemsPresenter Presenter(ItemsControl owner, INameScope scope, Thickness margin)
    {
        var presenter = new ItemsPresenter
        {
            Name = "PART_ItemsPresenter",
            Margin = margin,
            ItemsPanel = owner.ItemsPanel,
        };
        scope.Register(presenter.Name, presenter);
        return presenter;
    }

    /// <summary>
    /// Shared border for the root flyout and its submenus; only the width differs between them.
    /// </summary>
    private static Border Frame(Control content, int width) => new()
    {
        Width = width,
        Background = StatusMenu.Paint("#fff9f2"),
        BorderBrush = StatusMenu.Paint("#7e7e7e"),
        BorderThickness = new Thickness(1),
        Child = content,
    };

    private static Grid SectionRow(string? title)
    {
        static Border Line() => new()
        {
            Height = 2,
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = StatusMenu.Paint("#d0d0d0"),
            Background = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The column layout "*,Auto,*" gives two equal stretching columns around an auto-sized
        // middle one, so the caption stays centred between the lines; with no title the middle
        // column is empty.
        var row = new Grid
        {
            Height = RowHeight,
            Margin = new Thickness(2, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
        };
        Ui.Add(row, Line(), 0, 0);
        Ui.Add(row, Line(), 0, 2);
        if (title is not null)
        {
            var caption = StatusMenu.Label(title);
            caption.Margin = new Thickness(2, 0);
            Ui.Add(row, caption, 0, 1);
        }
        return row;
    }

    // Заголовок группы: неактивный пункт, который рисуется как линия с подписью.
    private sealed class Section : NativeMenuItem
    {
        /// <summary>
        /// The base header gets an empty string while Caption keeps null, which SectionRow uses to
        /// leave out the caption; disabling keeps the heading from being clicked.
        /// </summary>
        public Section(string? title) : base(title ?? "") { Caption = title; IsEnabled = false; }
        public string? Caption { get; }
    }
}
