/*
 * Builds and shows a modal error window: an alert icon sits beside a column holding the optional
 * subject and the wrapping message, with a single OK button below that closes the window, and the
 * returned task completes once it is closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Threading.Tasks;

namespace BelvaRen;

/// <summary>Modal error message with an optional subject line above it.</summary>
internal static class ErrorDialog
{
    internal static Task Show(Window owner, string title, string message,
                              string? subject = null)
    {
        var dialog = new Window(); var text = Ui.PixelText(message);
        text.TextWrapping = TextWrapping.Wrap;
        var textColumn = new StackPanel { Spacing = 4 };
        if (!string.IsNullOrWhiteSpace(subject))
        {
            var topic = Ui.PixelText(subject, 11, true, Ui.Link);
            topic.MaxLines = 2; topic.TextWrapping = TextWrapping.Wrap;
            topic.TextTrimming = TextTrimming.CharacterEllipsis;
            // The subject is cut to two lines with an ellipsis, so the tooltip keeps its full
            // text.
            ToolTip.SetTip(topic, subject);
            textColumn.Children.Add(topic);
        }
        textColumn.Children.Add(text);
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("20,*"), ColumnSpacing = 7 };
        var icon = RosterIcons.Picture("rail-alerts-default", 16);
        icon.VerticalAlignment = VerticalAlignment.Top;
        Ui.Add(row, icon, 0, 0); Ui.Add(row, textColumn, 0, 1);
        // Because it is both the default and the cancel button, Return and Escape reach it as
        // clicks.
        var ok = RosterIcons.EnamelButton("ОК", 68); ok.IsDefault = ok.IsCancel = true;
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Click += (_, _) => dialog.Close();
        var stack = new StackPanel { Margin = new Thickness(8), Spacing = 7 };
        stack.Children.Add(Ui.Well(row, Ui.Brush("#fdfaff"), 8));
        stack.Children.Add(ok);
        DeskChrome.ApplyDialog(dialog, title, 344, 171, stack, null, true);
        // Clearing the height values left after ApplyDialog lets SizeToContent grow the window to
        // fit the wrapped message.
        dialog.MinHeight = 0; dialog.Height = double.NaN;
        dialog.SizeToContent = SizeToContent.Height;
        // Return, Escape, and clicking OK all close it.
        dialog.Opened += (_, _) => ok.Focus();
        return dialog.ShowDialog(owner);
    }
}
