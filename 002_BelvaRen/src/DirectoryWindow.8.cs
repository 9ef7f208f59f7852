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
    private enum View { Contacts, Search, Blocked }
    private enum ConnectionMode { Online, Invisible, Disconnected }
    // Roster sort is a screen preference, never a string handled by each caller.
    private enum RosterSort { Name, Status, Handle }

    private async Task ShowRequests(LostikApi service, CancellationTokenSource owner)
    {
        // Without a session there is no token to load invitations with.
        if (session == null)
        {
            return;
        }

        string? accepted = null;
        var closed = new CancellationTokenSource();
        var dialog = new Window
        {
            Title = "Запросы в друзья",
            Width = 420,
            Height = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Background,
            FontFamily = FontFamily
        };
        // The snapshot belongs to the parent; closing this one must not close it.
        dialog.Closed += (_, _) => closed.Cancel();

        var rows = new StackPanel { Spacing = 8 };
        var listSurface = Surface(new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = rows
        });
        // Stays hidden until at least one row exists.
        listSurface.IsVisible = false;
        var message = Ui.Secondary("");

        // Buttons share this one operation. Accepting only stores the outcome:
        // the roster shown behind the modal is already old, and the parent
        // refreshes after its modal call returns.
        var working = false;
        // Only one invitation is handled at a time: the flag and the disabled list block a second
        // click while a request is pending.
        async Task Act(ChatGroupInvitation invite, Control row, bool accept)
        {
            if (working || closed.IsCancellationRequested)
            {
                return;
            }

            working = true;
            rows.IsEnabled = false;
            try
            {
                await service.ChangeGroup(
                    invite.Id,
                    new ChatGroupAction(accept ? "accept" : "decline", "", "", ""),
                    closed.Token);
                // The request may finish after the dialog closed; touching the rows or the message
                // then would act on a window that is gone.
                if (closed.IsCancellationRequested)
                {
                    return;
                }
                // Accepting closes the dialog at once; declining removes just that row and shows
                // the empty notice when the last one goes.
                if (accept)
                {
                    accepted = invite.Id;
                    dialog.Close();
                }
                else
                {
                    rows.Children.Remove(row);
                    listSurface.IsVisible = rows.Children.Count > 0;
                    message.Text = rows.Children.Count == 0 ? "Новых приглашений нет." : "";
                }
            }
            catch (Exception error) when (CallFailure(error))
            {
                // Errors after the dialog closed are dropped, since nobody would see the message.
                if (!closed.IsCancellationRequested)
                {
                    message.Text = Ui.Error(error);
                }
            }
            finally
            {
                working = false;
                rows.IsEnabled = true;
            }
        }

        try
        {
            var snapshot = await service.Invitations(session.Token);
            // Only invitations whose creator is pending are listed; an empty or fully settled list
            // shows the notice instead of an empty surface.
            if (snapshot.Incoming.All(invite => invite.CreatorPending != true))
            {
                message.Text = "Новых приглашений нет.";
            }
            else
            {
                foreach (var invite in snapshot.Incoming)
                {
                    if (invite.CreatorPending != true)
                    {
                        continue;
                    }
                    // Declared before assignment so the button handlers can capture the row they
                    // belong to.
                    Border? row = null;
                    row = Surface(new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = Emoji.Normalize($"{invite.Creator.DisplayName} приглашает в «{invite.Title}»"),
                                FontWeight = FontWeight.SemiBold,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            },
                            Actions(
                                Button("Принять", (_, _) => _ = Act(invite, row!, true), true),
                                Button("Отклонить", (_, _) => _ = Act(invite, row!, false)))
                        }
                    });
                    rows.Children.Add(row);
                }
                listSurface.IsVisible = rows.Children.Count > 0;
            }
        }
        catch (Exception error) when (CallFailure(error))
        {
            message.Text = Ui.Error(error);
        }

        var dismiss = Button("Закрыть", (_, _) => dialog.Close());
        dismiss.IsCancel = true;
        dialog.Content = Ui.Page(
            16,
            Section("Входящие приглашения", Ui.Secondary("Новые запросы на вступление в группы появятся здесь."), listSurface),
            message,
            Actions(dismiss));
        await dialog.ShowDialog(this);
        // Cancelling again is harmless and ends any request still running after a close by the
        // dismiss button.
        closed.Cancel();
        // The parent's pass is cancelled before opening the accepted group, and only if it is
        // still live, so an accept never opens a chat for a superseded window.
        if (accepted != null && !owner.IsCancellationRequested)
        {
            owner.Cancel();
            await OnOpened(new ChatGroupOpenRequest(accepted), false);
        }
    }

    private async Task CreateFolder()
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
            rosterPreferences.Folders.Any(folder => Names.Equals(folder.Title, title)))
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

    private async Task OpenConversation(Account person, string? greeting)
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
            var start = await service.StartChat(person.Id, token);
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
