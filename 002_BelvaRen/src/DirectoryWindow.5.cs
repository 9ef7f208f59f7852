/*
 * Maps people and conversations to display names, preferring stored aliases, builds the main menu,
 * and opens secondary windows such as weather, news, update, profile, settings and about. Windows
 * kept in eventWindows are opened once per key. The contact list has three views: the friends view
 * reads every page of contacts and chats and repaints its groups only when the data changed, while
 * the search and blocked views page through results with a cursor and the "more" button. Async
 * loads copy api, session and the token into locals before awaiting, and they drop their results
 * if the token was cancelled or a newer request ticket was issued. Tray actions bring the window
 * forward, then open a call, a birthday reminder or the recent chats.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;

namespace BelvaRen;

// Список контактов и вход в диалоги.
internal sealed partial class DirectoryWindow : Window
{
    public string Alias(Account person)
    {
        // Returns null when no alias is stored for the person's Id, so DisplayName falls back to
        // the nickname.
        return aliases.GetValueOrDefault(person.Id);
    }

    public string DisplayName(Account person)
    {
        return Alias(person) ?? person.Nickname;
    }

    public string DisplayName(Conversation conversation)
    {
        // A conversation with a direct peer takes the peer's display name, so a contact alias
        // applies there too; any other conversation keeps its own Name.
        var peer = conversation.DirectPeer;
        return peer is null ? conversation.Name : DisplayName(peer);
    }

    public void ContactsChanged()
    {
        // Without storage there are no aliases to reload. Otherwise the chat labels and the first
        // page of the list are redrawn with the new names.
        if (storage is null) return;
        aliases = storage.ContactAliases();
        chat?.UpdateLabels();
        LoadList(false);
    }

    private void ShowDirectoryMenu(Button anchor)
    {
        // The profile item passes only the AbsolutePath of the profile link; OpenSite then
        // resolves it against api.Origin.
        DeskMenu.Show(anchor, [
            RosterIcons.MenuItem("Добавить контакт…", "add-contact",
                () => AddContact()),
            RosterIcons.MenuItem("Новая группа…", "new-group",
                () => CreateGroup(this)),
            RosterIcons.MenuItem("Приглашения в группы…", "dialogs",
                () => ShowGroupInvitations()),
            new Separator(),
            RosterIcons.MenuItem("Контакты", "contacts",
                () => OpenContacts()),
            RosterIcons.MenuItem("Диалоги", "dialogs",
                () => OpenRecentChats()),
            new Separator(),
            RosterIcons.MenuItem("Настройки программы…", "settings",
                () => ShowSettings()),
            BirthdayMenu(),
            RosterIcons.MenuItem("Заблокированные…", "blocked",
                () => ChangeView(View.Blocked)),
            new Separator(),
            RosterIcons.MenuItem("Моя страница в Tormebex", "profile",
                () => OpenSite(api!.ProfileLink(me!.Handle).AbsolutePath)),
            RosterIcons.MenuItem("Уведомления Tormebex", "notifications",
                () => OpenSite("/notifications")),
            DeskMenu.Item("Погода…", null, ShowWeather),
            DeskMenu.Item("Новости Tormebex…", null, ShowNews),
            DeskMenu.Item("Обновление…", null,
                () => CheckDesktopUpdate(true)),
            RosterIcons.MenuItem("О программе…", "about",
                () => About()),
            new Separator(),
            RosterIcons.MenuItem("Выйти из аккаунта", "sign-out",
                () => SignOut()),
            RosterIcons.MenuItem("Закрыть программу", "exit", Close)
        ]);
    }

    // Держим карту «ключ → окно», чтобы повторное нажатие активизировало уже открытое.
    private void OpenEventWindow(string key, Func<Window> create, Window? owner = null)
    {
        // A second request for the same key reuses the open window and never calls create.
        if (eventWindows.TryGetValue(key, out var open)) { open.Activate(); return; }
        var window = create();
        eventWindows.Add(key, window);
        // Removing the key on close lets the next request build a fresh window instead of
        // activating a closed one.
        window.Closed += (_, _) => eventWindows.Remove(key);
        window.Show(owner ?? this);
    }

    private void ShowWeather()
    {
        if (!NetworkEnabled || storage is null || session is null) return;
        // The fields are copied into locals so the factory lambda uses the values current at this
        // call.
        var store = storage;
        var active = session;
        OpenEventWindow("weather", () => new WeatherWindow(store, active.Token));
    }

    private void ShowNews()
    {
        if (api is null || session is null) return;
        var service = api;
        var active = session;
        OpenEventWindow("news", () => DesktopFeedWindow.News(service, () => OpenSite("/"),
            active.Token));
    }

    private async Task CheckDesktopUpdate(bool manual = false)
    {
        // checkingUpdate stops overlapping checks, so a manual check started during an automatic
        // one is ignored.
        if (checkingUpdate || api is null || storage is null || network is null) return;
        var service = api;
        var store = storage;
        // An update window that is already open ends the check; only a manual check brings it to
        // the front.
        if (eventWindows.TryGetValue("update", out var open))
        {
            if (manual) open.Activate();
            return;
        }
        checkingUpdate = true;
        var token = network.Token;
        try
        {
            var release = await service.AvailableRelease(token);
            // Automatic checks stop silently when there is no release or the user deferred it. A
            // manual check goes on to open the window whatever the result, including a null
            // release.
            if (token.IsCancellationRequested
                || !manual && (release is null || DesktopFeedWindow.IsDeferred(store, release)))
                return;
            // The unpacked build is started with this site and state folder, and this instance
            // closes so the new one can take over.
            OpenEventWindow("update", () => DesktopFeedWindow.Update(service, store, release, exe =>
            {
                // The new build is launched with the current origin and state folder before this
                // window closes.
                DesktopUpdate.Launch(exe, service.Origin, store.Folder);
                Close();
            }, token), null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception caught)
        when (caught is ApiError or HttpRequestException or IOException or OperationCanceledException
            or System.Text.Json.JsonException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only manual checks show errors. Automatic checks fail silently, and so does a manual
            // check whose token was cancelled.
            if (manual && !token.IsCancellationRequested) Report(caught);
        }
        finally { checkingUpdate = false; }
    }

    private async Task OpenSite(string path)
    {
        if (api is null) return;
        try
        {
            // Because the Uri(Uri, string) constructor is used, a path starting with "/" replaces
            // any path on the origin. If the launcher returns false, the failure is shown in the
            // status line.
            if (!await Launcher.LaunchUriAsync(new Uri(api.Origin, path)) && status is not null)
                status.Text = "Не удалось открыть браузер.";
        }
        catch (Exception caught) { Report(caught); }
    }

    internal async Task ShowContactProfile(string handle, Window owner,
        Action<Exception>? report = null)
    {
        var service = api;
        if (service is null || session is null) return;
        var token = session.Token;
        // The key is the session token plus the lowercased handle, so "Bob" and "bob" count as one
        // profile. The same profile opened under a new session gets a new key.
        var key = (token, handle.ToLowerInvariant());
        // A profile already loading or shown for this key is not opened again; the finally block
        // frees the key.
        if (!openProfiles.Add(key)) return;
        try
        {
            var profile = await service.Profile(handle, token);
            // If the owner window was hidden while the profile loaded, no dialog is shown.
            if (token.IsCancellationRequested || !owner.IsVisible) return;
            // The last argument is true unless the profile belongs to the signed-in account.
            var details = new ProfileWindow(service, handle, profile, token, profile.Id != me?.Id);
            // A true dialog result opens a contact built from the loaded profile, with the handle
            // used when there is no nickname.
            if (await details.ShowDialog<bool>(owner) && !token.IsCancellationRequested)
                await OpenContact(new(profile.Id, handle, profile.Nickname ?? handle,
                    profile.AvatarUrl), null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception caught) { (report ?? Report)(caught); }
        finally { openProfiles.Remove(key); }
    }

    private Task About()
    {
        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(Ui.Text("BelvaRen", 15, true, Ui.Link));
        content.Children.Add(Ui.Text("Версия " + DesktopUpdate.VersionText));
        // The dialog shows the program name and version, with a single close button.
        return ChatPane.Prompt("О программе", content, "Закрыть").ShowDialog<bool>(this);
    }

    private Task ShowSettings() => new DesktopSettings(Options, options =>
    {
        // Changes are discarded when there is no storage.
        if (storage is null) return;
        // Эти поля не выводятся в окне настроек: сохраняем их текущими значениями,
        // чтобы настройка напоминаний не сбрасывалась здесь.
        options = options with
        {
            BirthdayAlerts = Options.BirthdayAlerts,
            BirthdayDays = Options.BirthdayDays,
            BirthdayRepeat = Options.BirthdayRepeat,
            BirthdayHours = Options.BirthdayHours,
            BirthdayEachLogin = Options.BirthdayEachLogin
        };
        // The options are saved before Options is assigned, so a failed save leaves the in-memory
        // options unchanged. The notice is then closed and the labels and list are redrawn.
        storage.SaveOptions(options);
        Options = options;
        notice?.Close();
        chat?.UpdateLabels();
        LoadList(false);
    }, showText => ShowNotice("BelvaRen",
        showText ? "Это пробное уведомление." : null, DateTimeOffset.Now,
        Avatar(me, 44, "Tormebex"), () => { }, null, "Сообщение от"), sound => audio.Play(sound),
        BuzzAvailable, birthdaysAvailable
            ? owner => ShowBirthdaySettings(owner) : null).ShowDialog(this);

    private void SetMessageSounds(bool enabled)
    {
        if (storage is null) return;
        try
        {
            // Options is updated only after the save succeeds.
            var options = Options with { MessageSounds = enabled };
            storage.SaveOptions(options);
            Options = options;
        }
        catch (Exception caught)
        {
            // When saving fails, the speaker toggle is reset from the unchanged Options and the
            // error is reported.
            if (speaker is not null) speaker.IsChecked = !Options.MessageSounds;
            Report(caught);
        }
    }

    private async Task AddContact()
    {
        var service = api;
        if (service is null || session is null) return;
        var token = session.Token;
        try
        {
            // The picker starts with the current filter text as its query.
            var picker = new ContactPicker(service, person => Avatar(person, 32),
                "Добавить контакт", "Подписаться", token, filter?.Text ?? "");
            var person = await picker.ShowDialog<Account?>(this);
            if (token.IsCancellationRequested || person is null) return;
            // Following yourself is refused before any request is sent.
            if (person.Id == me!.Id) { status!.Text = "Это ваш профиль."; return; }
            var result = await service.Follow(person.Handle, true, token);
            if (token.IsCancellationRequested) return;
            // Reloads aliases and the list so the new subscription shows up. The status then tells
            // a pending request apart from an active subscription and from a follow that did not
            // go through.
            ContactsChanged();
            status!.Text = result.Requested ? "Запрос отправлен."
                : result.Following ? "Вы подписаны на @" + person.Handle + "."
                : "Подписка не оформлена.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception caught) { Report(caught); }
    }

    private async Task Unblock(Account person, TormebexApi service,
        CancellationToken token)
    {
        var prompt = Ui.Text("Снять блокировку @" + person.Handle + "?");
        var ok = await ChatPane.Prompt("Разблокировать контакт", prompt,
            "Разблокировать").ShowDialog<bool>(this);
        // A cancelled confirmation or a cancelled session stops before the server call.
        if (!ok || token.IsCancellationRequested) return;
        await service.SetBlocked(person.Handle, false, token);
        if (token.IsCancellationRequested) return;
        // The list and the selected chat are refreshed so the blocked state disappears from both.
        await LoadList(false);
        if (chat is not null) await chat.RefreshSelected();
    }

    public async Task CreateGroup(Window owner)
    {
        var service = api;
        if (service is null || session is null) return;
        var token = session.Token;
        var name = Ui.Input("Название группы");
        var invite = Ui.Input("Логин участника (необязательно)");
        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(name);
        content.Children.Add(invite);
        var prompt = ChatPane.Prompt("Новая группа", content, "Создать");
        try
        {
            // An empty or blank name closes the prompt without creating anything.
            if (!await prompt.ShowDialog<bool>(owner) || token.IsCancellationRequested
                || string.IsNullOrWhiteSpace(name.Text)) return;
            var conversation = await service.CreateGroup(name.Text.Trim(), token);
            if (token.IsCancellationRequested) return;
            // The group opens before the invite is sent, so a failed invite is reported but the
            // group already exists.
            OpenConversation(conversation, true);
            if (!string.IsNullOrWhiteSpace(invite.Text))
                await service.Invite(conversation.Id, invite.Text.Trim(), token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception caught) { Report(caught); }
    }

    private async Task LoadList(bool next, bool quiet = false)
    {
        if (api is null || list is null || more is null || network is null) return;
        // The ticket is bumped even when the call then returns early, which voids any older load
        // still in flight.
        var ticket = ++request;
        var kind = view;
        var service = api;
        var token = network.Token;
        var before = next ? cursor : "";
        // Asking for the next page with an empty cursor means there is nothing more to load.
        if (next && before.Length == 0) return;
        try
        {
            if (kind == View.Friends)
            {
                // Вкладка подгружается целиком.
                more.IsEnabled = more.IsVisible = false;
                await LoadContacts(service, token, ticket);
                return;
            }
            // Blocked and search views share paging: an empty cursor asks for the first page.
            var page = kind == View.Blocked
                ? await service.Blocks(before, token)
                : await service.SearchPeople(search, before, token);
            // The Select is lazy, so display names are built only in the foreach, after the
            // staleness check.
            var entries = page.Items.Select(a => new Entry(
                DisplayName(a), "@" + a.Handle, null, 0, null, a, false));
            if (ticket != request || token.IsCancellationRequested) return;
            // The selection is remembered by Entry.Key so it can be restored on the matching new
            // row.
            var selected = (list.SelectedItem as ListBoxItem)?.Tag as Entry;
            if (!next) list.Items.Clear();
            // Keys already shown are collected so an item repeated across pages is added only
            // once.
            var shown = list.Items.OfType<ListBoxItem>()
                .Select(i => ((Entry)i.Tag!).Key).ToHashSet();
            foreach (var entry in entries)
                if (shown.Add(entry.Key))
                {
                    var row = ContactRow(entry);
                    list.Items.Add(row);
                    if (selected?.Key == entry.Key) list.SelectedItem = row;
                }
            // A null NextCursor becomes "", which hides the "more" button and ends paging.
            cursor = page.NextCursor ?? "";
            more.IsEnabled = more.IsVisible = cursor.Length > 0;
            sectionName!.Text = kind == View.Blocked ? "Заблокированные" : "Результаты поиска";
            status!.Text = list.Items.Count > 0 ? ""
                : kind == View.Blocked ? "Заблокированных нет." : "Ничего не найдено.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception caught)
        {
            // Errors from a superseded request are dropped so they don't overwrite the newer one's
            // state.
            if (ticket == request) Report(caught);
        }
    }

    private async Task LoadContacts(TormebexApi service, CancellationToken token,
        int ticket)
    {
        // The load time is stamped and the dirty flag cleared before the fetch, so changes marked
        // during the load set it again.
        lastRosterLoad = System.Diagnostics.Stopwatch.GetTimestamp();
        rosterDirty = false;
        var handle = me!.Handle;
        var contacts = ReadPages(before => service.Contacts(handle, before, "", token));
        var chats = ReadPages(before => service.Chats(before, token));
        // Contacts and chats are read concurrently, each through all of its pages.
        await Task.WhenAll(contacts, chats);
        if (token.IsCancellationRequested || ticket != request) return;
        var newFriends = (await contacts).DistinctBy(person => person.Id)
            .Select(person => new Entry(DisplayName(person), "@" + person.Handle, null, 0, null, person))
            .ToList();
        var friendIds = newFriends.Select(entry => entry.Key).ToHashSet(StringComparer.Ordinal);
        var ownChats = (await chats).DistinctBy(chat => chat.Id).ToList();
        // Temporary entries are direct chats that hold at least one message, are not blocked by
        // you and whose peer is not a contact, one per peer. For example, a chat with
        // LastMessageSequence 3 whose peer has no contact entry becomes a temporary row showing
        // its unread count.
        var newTemporary = ownChats
            .Where(chat => !chat.BlockedByMe && chat.LastMessageSequence > 0
                && chat.DirectPeer is { } person && !friendIds.Contains(person.Id))
            .DistinctBy(chat => chat.DirectPeer!.Id)
            .Select(chat => new Entry(DisplayName(chat), chat.Detail!, null, chat.Unread, chat))
            .ToList();
        // The groups are repainted only when the list is empty or one of the three sequences
        // differs by element equality. This avoids rebuilding unchanged rows on every refresh.
        if (list!.Items.Count == 0
            || !friends.SequenceEqual(newFriends)
            || !temporary.SequenceEqual(newTemporary)
            || !recent.SequenceEqual(ownChats))
        {
            friends = newFriends;
            temporary = newTemporary;
            recent = ownChats;
            // Со сменой набора отставшие записи присутствия убираются.
            var peers = ContactPeers().Concat(ActiveGroupPeers)
                .Select(person => person.Id).ToHashSet(StringComparer.Ordinal);
            // ToArray copies the keys first, because removing from presence while enumerating its
            // Keys would fail.
            foreach (var id in presence.Keys.Where(id => !peers.Contains(id)).ToArray())
                presence.Remove(id);
            PaintContactGroups();
        }
        // The empty message appears only when all three collections are empty.
        status!.Text = friends.Count == 0 && temporary.Count == 0 && recent.Count == 0
            ? "Взаимных подписок пока нет." : "";
    }

    private static async Task<List<T>> ReadPages<T>(Func<string, Task<Page<T>>> load)
    {
        // Starts from an empty cursor and follows NextCursor until it is null or empty, keeping
        // every page in memory. An exception from any page abandons the whole read.
        var before = "";
        var items = new List<T>();
        do
        {
            var page = await load(before);
            items.AddRange(page.Items);
            before = page.NextCursor ?? "";
        } while (before.Length > 0);
        return items;
    }

    private ListBoxItem ContactRow(Entry entry)
    {
        // In the friends view, rows not marked Recent get an extra bottom pixel of padding.
        return new ListBoxItem
        {
            Content = MakeRow(entry),
            Tag = entry,
            Padding = view == View.Friends && !entry.Recent
                ? new Thickness(1, 1, 1, 2) : new Thickness(1, 1),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
    }

    private async Task OpenTrayInbox()
    {
        var active = session;
        // Nothing opens for a missing or cancelled session. Otherwise the recent chats and the
        // unread count load concurrently.
        if (active is null || active.IsCancellationRequested) return;
        RevealDirectory();
        await Task.WhenAll(OpenRecentChats(), UpdateInbox(active.Token));
    }

    private void RevealDirectory()
    {
        if (!IsVisible) Show();
        // A minimized window is restored first, so Activate brings it forward visibly.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private async Task UpdateInbox(CancellationToken token)
    {
        if (api is null || inboxText is null) return;
        // The ticket discards results from an older inbox check that finishes after a newer one.
        var ticket = ++inboxRequest;
        try
        {
            var unread = await api.UnreadConversations(token);
            if (token.IsCancellationRequested || ticket != inboxRequest) return;
            attention.SetUnread(unread);
            // When nothing is unread, an open message notice is closed.
            if (unread == 0 && noticeMessage.HasValue) notice?.Close();
            inboxText.Text = unread > 0 ? $"Непрочитанные: {unread}" : "Нет новых писем";
            ToolTip.SetTip(inboxText, unread > 0 ? $"Диалоги с непрочитанными сообщениями: {unread}"
                : null);
        }
        catch (Exception caught) when (caught is ApiError or HttpRequestException
            or IOException or OperationCanceledException)
        {
        }
    }

    private async Task OpenFromTray()
    {
        RevealDirectory();
        // An active call takes priority, then a birthday reminder shown in the tray, then unread
        // chats.
        if (callConversation is { } calling)
        {
            OpenConversation(calling, true);
            return;
        }
        if (attention.BirthdayInTray && birthdayCurrent is { } reminder)
        {
            OpenBirthday(reminder);
            return;
        }
        if (NetworkEnabled && attention.HasUnread) await OpenRecentChats();
    }

    private async Task FindPeople()
    {
        // Leading and trailing spaces and leading @ signs are removed, so " @bob " searches for
        // "bob". An empty result returns to the friends view.
        search = filter!.Text?.Trim().TrimStart('@') ?? "";
        await ChangeView(search.Length == 0 ? View.Friends : View.Search);
    }

    private async Task ChangeView(View target)
    {
        // While the network is disabled the view does not change at all.
        if (!NetworkEnabled) return;
        view = target;
        UpdateRosterActions();
        open!.IsVisible = target == View.Blocked;
        add!.IsVisible = target != View.Blocked;
        sectionRow!.IsVisible = target != View.Friends;
        sectionDisclosure!.Text = "▾";
        // The cursor is reset and the list cleared so the new view starts from its first page.
        cursor = "";
        list!.IsVisible = true;
        list.Items.Clear();
        // The friends view repaints from its cached groups right away, before LoadList fetches
        // fresh data.
        if (target == View.Friends) PaintContactGroups();
        await LoadList(false);
    }
}
