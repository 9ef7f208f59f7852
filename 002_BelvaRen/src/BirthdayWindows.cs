/*
 * Builds two birthday windows around a supplied avatar control and caller-supplied actions;
 * neither window performs those actions itself. BirthdayPopup is a borderless, topmost,
 * non-activating toast whose whole surface is one button: a left click runs the open action, and a
 * right press closes it. ShowFrom places the toast in the bottom-right corner of the owner's
 * screen. BirthdayDetails is a dialog showing the name, handle, relative date and, when known, the
 * age. The message and greeting buttons close the dialog before running their actions, while the
 * profile and zoom buttons leave it open.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using LostikPreview;
using System;
namespace BelvaRen;

internal sealed class BirthdayPopup : Window
{
    public BirthdayPopup(BirthdayReminder reminder, string name, Control avatar, Action open)
    {
        Ui.Apply(this, "День рождения", 220, 60);
        // Manual startup location keeps the platform from overriding the Position that ShowFrom
        // assigns.
        MinWidth = MinHeight = 0; WindowStartupLocation = WindowStartupLocation.Manual;
        WindowDecorations = WindowDecorations.None;
        // The toast stays out of the taskbar, does not take focus from the current window when
        // shown, and stays above other windows.
        ShowInTaskbar = ShowActivated = CanResize = false; Topmost = true;
        var muted = new SolidColorBrush(Color.Parse("#65535f"));
        var title = Ui.PixelText(name, 10, true, new SolidColorBrush(Color.Parse("#027e02")));
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var text = new StackPanel { Children = { Ui.PixelText("День рождения у", 10, false, muted), title } };
        // There is a 50-pixel avatar column, a 16-pixel icon column and the rest for text. The
        // first row is 23 pixels high, and the avatar spans both rows.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("50,16,*"), RowDefinitions = new RowDefinitions("23,*"), Margin = new Thickness(4, 4, 4, 3), ColumnSpacing = 3 };
        Grid.SetRowSpan(avatar, 2); Ui.Add(grid, avatar, 0, 0);
        Ui.Add(grid, RosterIcons.Picture("birthday-balloons", 16), 0, 1);
        Ui.Add(grid, text, 0, 2);
        var when = Ui.PixelText(reminder.When, 10, false, muted); Grid.SetColumnSpan(when, 2); Ui.Add(grid, when, 1, 1);
        // The button stretches to the window edges with zero padding, so any point of the toast is
        // clickable.
        var launch = new Button { Content = grid, Background = new SolidColorBrush(Color.Parse("#f9daee")),
            BorderBrush = new SolidColorBrush(Color.Parse("#8e7889")), BorderThickness = new Thickness(1), Padding = new Thickness(0), CornerRadius = new CornerRadius(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand) };
        AutomationProperties.SetName(launch, "День рождения: " + name);
        launch.Click += (_, _) => open();
        // A right-button press is marked handled and closes the toast without running the open
        // action.
        launch.PointerPressed += (_, args) => { if (args.GetCurrentPoint(launch).Properties.IsRightButtonPressed) { args.Handled = true; Close(); } };
        Content = launch;
    }

    /// <summary>
    /// Aligns the toast's bottom-right corner with the bottom-right corner of the working area,
    /// which excludes taskbars and docks.
    /// </summary>
    public void ShowFrom(Window owner)
    {
        // Falls back to the primary screen when the owner's screen is unknown. If neither is
        // available, Position is left unchanged.
        var screen = owner.Screens.ScreenFromWindow(owner) ?? owner.Screens.Primary;
        // Width and Height are device-independent, while WorkingArea is in pixels, so both are
        // multiplied by Scaling. For example, a width of 220 at scaling 1.5 places the left edge
        // 330 pixels from the right edge.
        if (screen is not null) Position = new PixelPoint(screen.WorkingArea.Right - (int)Math.Round(Width * screen.Scaling),
            screen.WorkingArea.Bottom - (int)Math.Round(Height * screen.Scaling));
        Show();
    }
}

internal sealed class BirthdayDetails : Window
{
    public BirthdayDetails(BirthdayReminder reminder, string name, Control avatar, Action write, Action greeting, Action profile, Action photo)
    {
        var nameText = Ui.PixelText(name, 12, true, Ui.Link); nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        var login = Ui.PixelText("@" + reminder.Person.Handle, 11, false, Ui.Muted); login.TextTrimming = TextTrimming.CharacterEllipsis;
        // Lowercases the relative date so it reads inside a sentence, for example "Сегодня"
        // becomes "сегодня день рождения!".
        var wishes = Ui.PixelText(reminder.When.ToLowerInvariant() + " день рождения!", 11); wishes.TextWrapping = TextWrapping.Wrap;
        var details = new StackPanel { Spacing = 4, Children = { nameText, login, wishes } };
        // The age line is added only when Age is known, because Years is null otherwise.
        if (reminder.Years is { } years) details.Children.Add(Ui.PixelText("Исполняется " + years, 11));
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("32,*"), ColumnSpacing = 6 };
        var cake = RosterIcons.Picture("birthday-cake", 32); cake.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        Ui.Add(head, cake, 0, 0); Ui.Add(head, details, 0, 1);
        var profileButton = RosterIcons.DialogAction("Анкета", 67); profileButton.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        // The profile action runs with the dialog still open.
        profileButton.Margin = new Thickness(38, 11, 0, 0); profileButton.Click += (_, _) => profile();
        var zoom = new Button { Content = Ui.Row(RosterIcons.Picture("birthday-lupa", 9), Ui.PixelText("Увеличить", 11, false, Ui.Link)),
            Padding = new Thickness(2, 1), Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        AutomationProperties.SetName(zoom, "Увеличить фото"); zoom.Click += (_, _) => photo();
        var main = new Grid { ColumnDefinitions = new ColumnDefinitions("*,96"), ColumnSpacing = 7, Margin = new Thickness(8) };
        Ui.Add(main, new StackPanel { Children = { head, profileButton } }, 0, 0);
        Ui.Add(main, new StackPanel { Spacing = 4, Children = { avatar, zoom } }, 0, 1);
        // Closing first means the dialog is already gone when the write or greeting action opens
        // its own window.
        var start = RosterIcons.DialogAction("Сообщение", 75); start.Click += (_, _) => { Close(); write(); };
        var send = RosterIcons.DialogAction("Открытка", 75); send.Click += (_, _) => { Close(); greeting(); };
        var actions = Ui.Row(start, send); actions.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center; actions.Spacing = 22;
        var layout = new Grid { RowDefinitions = new RowDefinitions("*,34") }; Ui.Add(layout, Ui.Well(main, Ui.Brush("#fdfbff"), 0), 0, 0);
        Ui.Add(layout, actions, 1, 0); layout.Margin = new Thickness(6, 4);
        DeskChrome.ApplyDialog(this, "День рождения", 307, 229, layout, RosterIcons.Picture("birthday-balloons", 16));
    }
}
