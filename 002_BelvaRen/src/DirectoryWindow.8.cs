using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;

namespace BelvaRen;

internal sealed partial class DirectoryWindow : Window
{
    private enum View { Contacts, Search, Blocked, Empty, Friends = Contacts, Online = Contacts }
    private enum ConnectionMode { Online, Invisible, Disconnected }
    // Roster sort is a screen preference, never a string handled by each caller.
    private enum RosterSort { Name, Status, Handle }

    private async Task CreateContactFolder()
    {
        // Captured once so a session swapped during the prompt is checked by its own cancellation.
        var active = session;
        if (active == null)
        {
            return;
        }
        var name = Ui.Input("Название группы");
        // Longer names cannot be typed into the box.
        name.MaxLength = 48;
        var dialog = ChatPane.Prompt("Новая группа контактов", name, "Создать");
        dialog.Opened += delegate { name.Focus(); name.SelectAll(); };
        if (!await dialog.ShowDialog<bool>(this) || active.IsCancellationRequested)
        {
            return;
        }
        // Surrounding spaces are dropped; a blank name creates nothing and reports nothing.
        var title = name.Text?.Trim() ?? "";
        if (title.Length == 0)
        {
            return;
        }
        // The two built-in folder names are reserved, and every existing folder title counts as
        // taken under the same comparison.
        if (Names.Equals(title, "Друзья") || Names.Equals(title, "Временные") ||
            rosterPreferences.Folders.Any(folder => Names.Equals(folder.Name, title)))
        {
            status.Text = "Группа с таким названием уже есть.";
            return;
        }
        // An opaque identity: the display name can then change without losing
        // membership, and renaming back sheds nothing.
        var folder = new ContactFolder(Guid.NewGuid().ToString("N"), title);
        // Nothing else changes: a new folder is an empty one, so the existing
        // assignments keep their meaning and no request needs the roster at all.
        SaveRosterPreferences(rosterPreferences with
        {
            Folders = Enumerable.Append(rosterPreferences.Folders, folder).ToArray(),
            Grouped = true
        }, true);
    }

    internal async Task OpenContact(Account person, string? greeting = null)
    {
        var service = api;
        if (service == null || session == null)
        {
            return;
        }
        // Taken before the await so a session that ends meanwhile cancels this open rather than a
        // later one.
        var token = session.Token;
        try
        {
            var start = await service.StartChat(person.Handle, token);
            // A reply arriving after the session ended is ignored instead of opening a stale chat.
            if (token.IsCancellationRequested)
            {
                return;
            }
            OpenConversation(start, true);
            if (greeting != null)
            {
                // Shown only: the reader decides, and nothing is sent.
                chat?.DraftGreeting(greeting);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is ApiError or HttpRequestException or OperationCanceledException)
        {
            // Failures are reported only while the session lasts; cancellation caused by its end
            // stays silent.
            if (!token.IsCancellationRequested)
            {
                Report(error);
            }
        }
    }
}
