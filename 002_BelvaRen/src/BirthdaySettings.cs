/*
 * Builds a light-themed dialog for entering an optional birthday (day, month, optional year) and
 * birthday reminder settings, then passes the results to a caller-supplied async save callback.
 * Every numeric field comes from Number, and a window style replaces the spinner arrows with the
 * template from SpinnerButtons. A local Sync function keeps the reminder fields usable only while
 * alerts are checked, and the hours field only while repeat is also checked. On save the date is
 * validated, the callback is awaited with the button disabled, and the dialog closes on success or
 * shows the error text otherwise.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;

namespace BelvaRen;

internal sealed class BirthdaySettings : Window
{
    public BirthdaySettings(BirthdayDate? date, DesktopOptions options, Func<BirthdayDate?, DesktopOptions, Task> save)
    {
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        // The selector matches the RepeatButtons inside any ButtonSpinner template, which are the
        // up and down arrows of the NumericUpDown fields below.
        Styles.Add(new Style(s => s.OfType<ButtonSpinner>().Template().OfType<RepeatButton>())
        {
            Setters = { new Setter(TemplatedControl.TemplateProperty, SpinnerButtons()) }
        });
        // The day field allows up to 31 whatever the month, so the real per-month limit is checked
        // only on save, and the year can't go past the current year.
        var day = Number(date?.Day, 1, 31, 58);
        var month = Number(date?.Month, 1, 12, 58);
        var year = Number(date?.Year, 1900, DateTime.Today.Year, 86);
        var enabled = DeskChrome.Check("Напоминать за", options.BirthdayAlerts);
        var days = Number(options.BirthdayDays, 0, 365, 60);
        var repeat = DeskChrome.Check("Повторять через", options.BirthdayRepeat);
        var hours = Number(options.BirthdayHours, 1, 24, 60);
        var login = DeskChrome.Check("При каждом подключении", options.BirthdayEachLogin);
        AutomationProperties.SetName(day, "День рождения");
        AutomationProperties.SetName(month, "Месяц рождения");
        AutomationProperties.SetName(year, "Год рождения");
        AutomationProperties.SetName(days, "Дней до дня рождения");
        AutomationProperties.SetName(hours, "Часов между напоминаниями");
        void Sync()
        {
            // The chained assignment sets repeat.IsEnabled before the next line reads it, so hours
            // turns off whenever alerts are off, even if repeat stays checked.
            days.IsEnabled = repeat.IsEnabled = login.IsEnabled = enabled.IsChecked == true;
            hours.IsEnabled = repeat.IsEnabled && repeat.IsChecked == true;
        }
        enabled.IsCheckedChanged += (_, _) => Sync();
        repeat.IsCheckedChanged += (_, _) => Sync();
        Sync();
        var error = Ui.PixelText("", 11, false, Ui.Link);
        error.TextWrapping = TextWrapping.Wrap;
        error.IsVisible = false;
        // Visibility follows the text, so setting error.Text is enough to show a message, and an
        // empty text hides it.
        error.PropertyChanged += (_, change) =>
        {
            if (change.Property == TextBlock.TextProperty)
                error.IsVisible = !string.IsNullOrEmpty(error.Text);
        };
        var accept = RosterIcons.EnamelButton("Сохранить", 88);
        var cancel = RosterIcons.DialogAction("Отмена", 72);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        accept.Click += async (_, _) =>
        {
            BirthdayDate? selected = null;
            // If all three fields are empty, selected stays null and a null date is saved. Once
            // any field is filled, day and month become required.
            if (day.Value != null || month.Value != null || year.Value != null)
            {
                if (day.Value is not decimal selectedDay || month.Value is not decimal selectedMonth)
                {
                    error.Text = "Введите день и месяц.";
                    return;
                }
                int? selectedYear = (int?)year.Value;
                // Without a year, 2000 is used because it is a leap year, so 29 February passes.
                // For example, day 31 with month 4 fails because DaysInMonth gives 30. The ||
                // short-circuits, so the DateTime constructor only runs on a valid day and only
                // rejects dates after today.
                if (selectedDay > DateTime.DaysInMonth(selectedYear ?? 2000, (int)selectedMonth) ||
                    selectedYear is int checkedYear && new DateTime(checkedYear, (int)selectedMonth, (int)selectedDay) > DateTime.Today)
                {
                    error.Text = "Проверьте дату.";
                    return;
                }
                selected = new BirthdayDate((int)selectedDay, (int)selectedMonth, selectedYear);
            }
            // Disabling the button while the callback is awaited blocks a second save. The finally
            // block turns it back on whether the save fails or succeeds.
            accept.IsEnabled = false;
            try
            {
                // The record copy keeps every other option and overwrites only the reminder
                // fields. Empty spinners fall back to 3 days and 6 hours.
                await save(selected, options with { BirthdayAlerts = enabled.IsChecked == true,
                    BirthdayDays = (int)(days.Value ?? 3), BirthdayRepeat = repeat.IsChecked == true,
                    BirthdayHours = (int)(hours.Value ?? 6), BirthdayEachLogin = login.IsChecked == true });
                Close();
            }
            catch (Exception exception) { error.Text = Ui.Error(exception); }
            finally { accept.IsEnabled = true; }
        };
        var clear = RosterIcons.DialogAction("Очистить дату", 103);
        // Clearing all three fields makes the next save send a null date.
        clear.Click += (_, _) => day.Value = month.Value = year.Value = null;
        var actions = Ui.Row(accept, cancel);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        var note = Ui.PixelText("Дату увидят взаимные друзья. Год можно не указывать.", 11, false, Ui.Muted);
        note.TextWrapping = TextWrapping.Wrap;
        var dateSection = new StackPanel { Spacing = 5, Children = {
            Ui.PixelText("Мой день рождения", 12, true, Ui.Link),
            Ui.Row(Ui.PixelText("День", 11), day, Ui.PixelText("Месяц", 11), month, Ui.PixelText("Год", 11), year),
            note,
            clear } };
        // Column 0 holds the checkboxes at 119 pixels, column 1 the 60-pixel spinners, and column
        // 2 the unit labels, with one row for days and one for hours.
        var remindGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto"), ColumnDefinitions = new ColumnDefinitions("119,60,Auto"), ColumnSpacing = 5, RowSpacing = 4 };
        Ui.Add(remindGrid, enabled, 0, 0);
        Ui.Add(remindGrid, days, 0, 1);
        Ui.Add(remindGrid, Ui.PixelText("дн.", 11), 0, 2);
        Ui.Add(remindGrid, repeat, 1, 0);
        Ui.Add(remindGrid, hours, 1, 1);
        Ui.Add(remindGrid, Ui.PixelText("ч.", 11), 1, 2);
        foreach (Control cell in remindGrid.Children) cell.VerticalAlignment = VerticalAlignment.Center;
        var reminders = new StackPanel { Spacing = 5, Children = {
            Ui.PixelText("Напоминания", 12, true, Ui.Link), remindGrid, login } };
        var body = new StackPanel { Spacing = 6, Margin = new Thickness(8), Children = {
            Ui.Well(dateSection, Ui.Brush("#fcf9fd"), 7), Ui.Well(reminders, Ui.Brush("#fcf9fd"), 7), error,
            actions } };
        // The lines after this call reset the minimum and fixed height and turn on SizeToContent,
        // so the window height follows the content instead of the 322 passed here.
        DeskChrome.ApplyDialog(this, "Дни рождения", 386, 322, body, RosterIcons.Picture("birthday-balloons", 16), false);
        MinHeight = 0;
        Height = double.NaN;
        SizeToContent = SizeToContent.Height;
    }

    /// <summary>
    /// Builds each arrow button as a bordered face with a drawn triangle. A button named
    /// PART_IncreaseButton gets the upward arrow and a bottom border, which separates it from the
    /// decrease button. Refresh chooses the background with pressed first, then hover or focus,
    /// then normal, and dims the arrow to 0.38 opacity when the button is disabled. It runs once at
    /// creation and again whenever one of the four watched properties changes.
    /// </summary>
    private static Avalonia.Controls.Templates.IControlTemplate SpinnerButtons() =>
        new Avalonia.Controls.Templates.FuncControlTemplate<RepeatButton>((button, _) =>
        {
            bool increase = button.Name == "PART_IncreaseButton";
            var pressed = DeskChrome.Enamel("#d8c6e5", "#e8d9f0", "#f8effb");
            var hover = DeskChrome.Enamel("#ffffff", "#f9efff", "#d7c2e8");
            var normal = DeskChrome.Enamel("#fffaff", "#f6effa", "#e0d3ea");
            var arrow = new Path
            {
                Data = Geometry.Parse(increase ? "M0,4 L3,0 6,4 Z" : "M0,0 L3,4 6,0 Z"),
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Fill = Ui.Link,
                IsHitTestVisible = false
            };
            var face = new Border
            {
                MinWidth = 15,
                BorderBrush = Ui.Edge,
                BorderThickness = new Thickness(1, 0, 0, increase ? 1 : 0),
                Child = arrow,
                ClipToBounds = true
            };
            void Refresh()
            {
                face.Background = button.IsPressed ? pressed : button.IsPointerOver || button.IsFocused ? hover : normal;
                arrow.Opacity = button.IsEffectivelyEnabled ? 1 : .38;
            }
            button.PropertyChanged += (_, change) =>
            {
                if (change.Property == Button.IsPressedProperty ||
                    change.Property == InputElement.IsPointerOverProperty ||
                    change.Property == InputElement.IsFocusedProperty ||
                    change.Property == InputElement.IsEffectivelyEnabledProperty) Refresh();
            };
            Refresh();
            return face;
        });

    private static NumericUpDown Number(decimal? value, int min, int max, int width)
    {
        // A null value leaves the field empty, which the save handler treats as not entered.
        // ClipValueToMinMax keeps typed values within the bounds, and the "0" format shows whole
        // numbers.
        var number = new NumericUpDown { Value = value, Minimum = min, Maximum = max, Width = width,
            Increment = 1, Height = 26, FormatString = "0", ClipValueToMinMax = true, FontFamily = Ui.Font,
            FontSize = 11, Padding = new Thickness(2, 0), VerticalContentAlignment = VerticalAlignment.Center,
            Background = Ui.Paper, Foreground = Ui.Ink, BorderBrush = Ui.Edge, BorderThickness = new Thickness(1) };
        Ui.AlignText(number);
        return number;
    }
}
