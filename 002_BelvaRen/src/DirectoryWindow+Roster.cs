using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LostikPreview;

namespace BelvaRen;

// Строки списка, присутствие, уведомления и вход в переписку.
sealed partial class DirectoryWindow
{
    /// <summary>Message notices and incoming sounds both need the message.created ids.</summary>
    bool WantsMessageAlerts => Options.Alerts || Options.MessageSounds && Options.IncomingSounds;

    /// <summary>The incoming or outgoing message sound, when the options let it play.</summary>
    void MessageSound(bool incoming)
    {
        if (Options.MessageSounds && (incoming ? Options.IncomingSounds : Options.OutgoingSounds)) playMessageSound(incoming);
    }

    IEnumerable<Account> ActiveGroupPeers => chat?.ActiveGroupMembers ?? [];

    /// <summary>People in the rows now shown, whatever the view.</summary>
    IEnumerable<Account> VisiblePeers() => (list?.Items.OfType<ListBoxItem>() ?? [])
        .Select(item => item.Tag is Entry entry ? entry.Person ?? entry.Conversation?.DirectPeer : null)
        .OfType<Account>();

    /// <summary>Mutual friends and the temporary contacts.</summary>
    IEnumerable<Account> ContactPeers() => friends.Concat(temporary)
        .Select(entry => entry.Person ?? entry.Conversation?.DirectPeer).OfType<Account>();

    /// <summary>Everyone whose presence the roster shows: contacts and the peers of recent chats.</summary>
    IEnumerable<Account> PresencePeers() => ContactPeers()
        .Concat(recent.Select(conversation => conversation.DirectPeer).OfType<Account>())
        .DistinctBy(peer => peer.Id);

    /// <summary>The ids sent as presence.watch, in a stable order so an unchanged set is not sent again.</summary>
    string[] WatchedProfiles() => [.. PresencePeers().Concat(ActiveGroupPeers).Select(peer => peer.Id)
        .Where(id => id != me?.Id).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];

    internal string ContactState(Account person) => presence.GetValueOrDefault(person.Id) switch
    {
        { Visible: true, Online: true } => moods.GetValueOrDefault(person.Id) is { Length: > 0 } mood ? mood : "В сети",
        { Visible: true, Online: false, LastSeen: { Length: > 0 } seen } => "Не в сети · " + seen,
        { Visible: true, Online: false } => "Не в сети",
        _ => "@" + person.Handle,
    };

    internal Bitmap ContactIcon(Account person) => presence.GetValueOrDefault(person.Id) switch
    {
        { Visible: true, Online: true } => moods.GetValueOrDefault(person.Id) is { Length: > 0 } mood
            && StatusMenu.Find(mood) is { } choice && StatusMenu.Icon(choice) is { } icon ? icon : LostikIcons.Get(BrandIcon.Online),
        { Visible: true, Online: false } => LostikIcons.Get(BrandIcon.Offline),
        _ => LostikIcons.Get(BrandIcon.Unknown),
    };

    /// <summary>
    /// A square portrait: the fallback art or the label (initials when empty) until the picture
    /// from the site has loaded. Pictures are loaded once per address and shared.
    /// </summary>
    internal Control Avatar(Account person, double size, string label = "", string artKey = "")
    {
        var image = new Image { Width = size, Height = size, Stretch = Stretch.UniformToFill };
        if (artKey.Length > 0) image.Source = RosterIcons.Get(artKey);
        var caption = label.Length > 0 ? label
            : string.Concat(person.Nickname.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(word => word[0]));
        var initials = Ui.PixelText(image.Source is null ? caption : "", Math.Max(9, Math.Round(size / 3.2)), true, Ui.Link);
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        var frame = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(3), ClipToBounds = true,
            Background = Ui.Lilac, Child = new Grid { Children = { initials, image } },
        };
        if (api is { } service && session is { } active && !string.IsNullOrEmpty(person.AvatarUrl))
        {
            if (!avatars.TryGetValue(person.AvatarUrl, out var load))
                avatars[person.AvatarUrl] = load = LoadAvatar(service, person.AvatarUrl, active.Token);
            _ = ShowAvatar(load, image, initials);
        }
        return frame;
    }

    static async Task<Bitmap?> LoadAvatar(TormebexApi service, string address, CancellationToken token)
    {
        try { return await service.Avatar(address, token); }
        catch (Exception error) when (CallFailure(error) || error is ArgumentException or InvalidOperationException) { return null; }
    }

    static async Task ShowAvatar(Task<Bitmap?> load, Image image, TextBlock initials)
    {
        if (await load is not { } picture) return;
        image.Source = picture;
        initials.Text = "";
    }

    /// <summary>
    /// One roster row: the portrait when photos are on, the presence icon, the name over the status
    /// text (or the preview, or the detail), the unread count and today's birthday badge.
    /// </summary>
    Control MakeRow(Entry entry)
    {
        var peer = entry.Person ?? entry.Conversation?.DirectPeer;
        var name = Ui.PixelText(entry.Name, 11, entry.Unread > 0);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var line = peer is not null && moods.GetValueOrDefault(peer.Id) is { Length: > 0 } mood ? mood
            : entry.Preview is { Length: > 0 } preview ? preview : entry.Detail;
        var detail = Ui.PixelText(line, 10, false, Ui.Muted);
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        detail.IsVisible = line.Length > 0;
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { name, detail } };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"), ColumnSpacing = 3 };
        if (showAvatars && peer is not null) Ui.Add(row, Avatar(peer, 28), 0, 0);
        Ui.Add(row, new Image
        {
            Source = peer is null ? RosterIcons.Get("conversation") : ContactIcon(peer),
            Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center,
        }, 0, 1);
        Ui.Add(row, text, 0, 2);
        if (entry.Unread > 0) Ui.Add(row, Ui.PixelText(entry.Unread.ToString(), 10, true, Ui.Link), 0, 3);
        if (peer is not null && birthdays.FirstOrDefault(item => item.DaysUntil == 0 && item.Person.Id == peer.Id) is { } today)
            Ui.Add(row, BirthdayBadge(today), 0, 4);
        return row;
    }

    /// <summary>Opens a notice at the corner of the screen; only one is shown at a time.</summary>
    MessageNotice ShowNotice(string title, string? text, DateTimeOffset at, Control avatar, Action open,
        (string Device, long Message)? message, string caption)
    {
        notice?.Close();
        var next = new MessageNotice(title, text ?? "", at, avatar, open, caption);
        notice = next;
        noticeMessage = message;
        next.Closed += (_, _) =>
        {
            if (!ReferenceEquals(notice, next)) return;
            notice = null;
            noticeMessage = null;
        };
        next.PlaceOn(this);
        next.Show();
        return next;
    }

    void Show(View target)
    {
        RevealDirectory();
        _ = ChangeView(target);
    }

    /// <summary>
    /// The periodic and event-driven pass: reloads a roster that events marked dirty (and at least
    /// once a minute), turns buffered message.created ids into notices and sounds, and keeps the
    /// unread counter, the open tabs, the contacts' status lines and the birthdays current. A pass
    /// asked for while one runs is run once more after it.
    /// </summary>
    async Task Refresh()
    {
        if (refreshing)
        {
            refreshAgain = true;
            return;
        }
        if (api is not { } service || network is not { } active) return;
        var token = active.Token;
        refreshing = true;
        try
        {
            do
            {
                refreshAgain = false;
                if (view == View.Contacts && (rosterDirty || Stopwatch.GetElapsedTime(lastRosterLoad) > TimeSpan.FromMinutes(1)))
                    await LoadList(false, true);
                await AlertMessages(service, token);
                await UpdateInbox(token);
                if (chat is { } window)
                {
                    await window.RefreshSelected();
                    await window.RefreshUnreadTabs();
                }
                _ = RefreshStatusText(token);
                _ = RefreshBirthdays(token);
            } while (refreshAgain && !token.IsCancellationRequested);
        }
        // A pass cut short by a dropped connection or an ended session is left to the next one.
        catch (Exception error) when (CallFailure(error) || error is ObjectDisposedException) { }
        finally { refreshing = false; }
    }

    async Task AlertMessages(TormebexApi service, CancellationToken token)
    {
        foreach (var id in pendingAlerts.ToArray())
        {
            pendingAlerts.Remove(id);
            // A muted conversation, or one the user is reading now, raises nothing here.
            if (storage is not { } store || store.IsMuted(id) || chat?.IsReading(id) == true) continue;
            try
            {
                var conversation = await service.Chat(id, token);
                if (token.IsCancellationRequested) return;
                if (conversation.Unread == 0) continue;
                var latest = (await service.History(id, 0, token)).Items
                    .Where(item => item.SenderId != me?.Id && !item.Hidden && !item.Deleted
                        && item.Sequence > conversation.LastReadSequence)
                    .MaxBy(item => item.Sequence);
                // Each message is announced once, whichever path saw it first.
                if (token.IsCancellationRequested || latest is null || latest.Sequence <= lastAlert.GetValueOrDefault(id)) continue;
                lastAlert[id] = latest.Sequence;
                if (!Options.AttachmentAlerts && string.IsNullOrEmpty(latest.Body)) continue;
                MessageSound(true);
                if (!Options.Alerts) continue;
                var sender = conversation.DirectPeer ?? new Account(latest.SenderId, "", latest.SenderNickname, "");
                var title = conversation.Group is null ? DisplayName(sender) : $"{latest.SenderNickname} · {conversation.Name}";
                ShowNotice(title, Options.AlertText ? latest.VisibleText : null, latest.CreatedAt, Avatar(sender, 44),
                    () => OpenConversation(conversation, true), (id, latest.Sequence), "Сообщение от");
                if (Options.FlashTaskbar && chat is { } window) attention.Flash(window);
            }
            catch (Exception error) when (CallFailure(error) || error is Microsoft.Data.Sqlite.SqliteException) { }
        }
    }

    /// <summary>An open tab saw a new message while the user reads it: the sound only.</summary>
    internal void ReceiveMessage(string conversationId, long sequence)
    {
        if (sequence <= lastAlert.GetValueOrDefault(conversationId)) return;
        lastAlert[conversationId] = sequence;
        MessageSound(true);
    }

    internal void SentMessage()
    {
        rosterDirty = true;
        MessageSound(false);
    }

    internal void MessagesRead(string conversationId, long through)
    {
        rosterDirty = true;
        if (noticeMessage is { } shown && shown.Device == conversationId && shown.Message <= through) notice?.Close();
        if (network is { } active) _ = UpdateInbox(active.Token);
    }

    void UpdateContactAlert(TormebexApi service, string personId, string kind, bool enabled, CancellationToken token)
    {
        if (token.IsCancellationRequested) return;
        var current = AlertsFor(personId);
        SaveContactAlerts(personId, kind == "online" ? current with { Online = enabled } : current with { Status = enabled });
    }

    async Task OpenSelection()
    {
        if ((list?.SelectedItem as ListBoxItem)?.Tag is not Entry entry) return;
        if (view == View.Blocked)
        {
            if (entry.Person is not { } blocked || api is not { } service || network is not { } active) return;
            try { await Unblock(blocked, service, active.Token); }
            catch (OperationCanceledException) when (active.IsCancellationRequested) { }
            catch (Exception error) { Report(error); }
            return;
        }
        if (entry.Conversation is { } conversation) OpenConversation(conversation, true);
        else if (entry.Person is { } person) await OpenContact(person);
    }

    /// <summary>The selected row's conversation, started on the server for a person without one.</summary>
    async Task<Conversation?> SelectedConversation(CancellationToken token)
    {
        if ((list?.SelectedItem as ListBoxItem)?.Tag is not Entry entry || api is not { } service) return null;
        return entry.Conversation ?? (entry.Person is { } person ? await service.StartChat(person.Handle, token) : null);
    }

    Task AttachFile(CancellationToken token) => InSelectedConversation(token, window => window.PickAttachment());

    Task MentionContact(CancellationToken token) => InSelectedConversation(token, window => window.MentionContact());

    /// <summary>Opens the selected row's conversation and runs the action in its tab.</summary>
    async Task InSelectedConversation(CancellationToken token, Func<ChatWindow, Task> action)
    {
        try
        {
            if (await SelectedConversation(token) is not { } conversation || token.IsCancellationRequested) return;
            OpenConversation(conversation, true);
            if (chat is not null) await action(chat);
        }
        catch (Exception error) when (CallFailure(error)) { if (!token.IsCancellationRequested) Report(error); }
    }

    async Task ShowHistory(CancellationToken token)
    {
        try
        {
            if (await SelectedConversation(token) is not { } conversation || token.IsCancellationRequested || api is not { } service) return;
            await new ArchiveWindow(service, conversation, token, () => NetworkEnabled,
                () => chat?.CachedHistory(conversation.Id) ?? []).ShowDialog(this);
        }
        catch (Exception error) when (CallFailure(error)) { if (!token.IsCancellationRequested) Report(error); }
    }

    /// <summary>
    /// Shows the conversation in a tab of the chat window, creating the window when none is open,
    /// and joins the running call's bar to it.
    /// </summary>
    internal void OpenConversation(Conversation conversation, bool activate = true)
    {
        if (api is not { } service || me is not { } self || storage is not { } store || session is not { } active) return;
        if (chat is null)
        {
            var window = new ChatWindow(service, self, store, active.Token, Report, this, attention);
            window.Closed += (_, _) => { if (ReferenceEquals(chat, window)) chat = null; };
            chat = window;
        }
        chat.ShowConversation(conversation);
        if (callWindow is not null && callConversation?.Id == conversation.Id) chat.SetCall(callWindow, conversation.Id);
        if (!chat.IsVisible)
        {
            chat.ShowActivated = activate;
            chat.Show();
        }
        else if (activate) chat.Activate();
    }
}
