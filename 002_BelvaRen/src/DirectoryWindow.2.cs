/*
 * Builds the contact context menu and the contact-related actions of the directory window:
 * renaming, subscribing, blocking, per-contact presence visibility and alert settings. It also
 * covers the roster's dialog and call buttons, the group-invitation dialog and the roster display
 * preferences. Menu actions capture the current network CancellationTokenSource when the menu is
 * built. RunContactAction then drops the action if that source has since been replaced or
 * cancelled. Alert and roster preferences are JSON stored through storage. In-memory state is
 * replaced only after a write succeeds.
 */
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Data.Sqlite;

namespace BelvaRen;

internal sealed partial class DirectoryWindow : Window
{
    /// <summary>
    /// Offline (network null), the menu offers only "open dialog", and only when a conversation is
    /// known from the entry or from recent direct chats. Online, the menu is rebuilt each time and
    /// any previously open contact menu is closed first. Presence items start disabled and are
    /// filled in asynchronously after the menu is shown.
    /// </summary>
    void ShowContactActions(Control anchor, Entry entry)
    {
        var service = api; if (service is null) return;
        var active = network; if (active is null)
        {
            var cached = entry.Conversation ?? recent.FirstOrDefault(peer => peer.DirectPeer is { } direct && direct.Id == entry.Person?.Id);
            if (cached is not null) DeskMenu.ShowAtPointer(anchor, RosterIcons.MenuItem("Открыть диалог", "conversation", () => OpenConversation(cached), true));
            return;
        }
        // Captured once so every action in this menu runs against the network session that existed
        // when the menu opened.
        var token = active.Token;
        var peer = entry.Person ?? entry.Conversation?.DirectPeer;
        var items = new List<Control>
        {
            RosterIcons.MenuItem("Отправить сообщение", "conversation", () => OpenSelection(), true),
            DeskMenu.Item("Прикрепить файл…", "file", () => AttachFile(token), entry.Conversation?.CanSend ?? true),
            DeskMenu.Item("Упомянуть контакт…", "contacts", () => MentionContact(token), entry.Conversation?.CanSend ?? true)
        };
        if (peer is not null)
        {
            items.Add(new Separator());
            items.Add(RosterIcons.MenuItem("Анкета", "profile", () => ShowContactProfile(peer.Handle, this), true));
        }
        items.Add(new Separator());
        items.Add(DeskMenu.Item("Архив сообщений", "history", () => ShowHistory(token), true));
        // Stay null unless desktop presence is available and the peer is someone other than the
        // current user; BindPresenceRules runs only when both exist.
        MenuItem? show = null, hide = null;
        if (peer is not null && peer.Id != me?.Id)
        {
            items.Add(new Separator());
            items.Add(DeskMenu.Item("Переименовать у себя…", "pen", () => RunContactAction(active, () => RenameContact(peer, this, token)), true));
            var isFriend = friends.Any(row => row.Person?.Id == peer.Id);
            items.Add(DeskMenu.Item(isFriend ? "Удалить из друзей…" : "Подписка…", "add", () => RunContactAction(active, () => ChangeRosterSubscription(service, peer, isFriend, token)), true));
            var blocked = entry.Conversation?.BlockedByMe ?? false;
            items.Add(DeskMenu.Item(blocked ? "Разблокировать…" : "Игнорировать…", "ignore", () => RunContactAction(active, () => ChangeRosterBlock(service, peer, blocked, token)), true));
            if (isFriend && ContactGroupMenu(peer) is { } assignment) items.Add(assignment);
            items.Add(new Separator());
            if (desktopPresenceAvailable)
            {
                items.Add(show = PresenceMenuItem("Всегда показывать мой онлайн"));
                items.Add(hide = PresenceMenuItem("Всегда скрывать мой онлайн"));
            }
            var alerts = AlertsFor(peer.Id);
            // Without a per-contact override the toggle shows Options.OnlineAlerts directly,
            // unlike OnlineAlertEnabled, which also requires the Contacts view.
            items.Add(DeskMenu.Toggle("Уведомлять о выходе в онлайн", alerts.Online ?? Options.OnlineAlerts, enabled => UpdateContactAlert(service, peer.Id, "online", enabled, token)));
            items.Add(DeskMenu.Toggle("Уведомлять о смене статуса", alerts.Status ?? Options.StatusAlerts, enabled => UpdateContactAlert(service, peer.Id, "status", enabled, token)));
        }
        contactMenu?.Close(); var menu = contactMenu = DeskMenu.ShowAtPointer(anchor, items.ToArray());
        // Clears the field only if it still points at this menu, so a newer menu opened in the
        // meantime is not forgotten when the old one closes.
        menu.Closed += (_, _) => { if (ReferenceEquals(contactMenu, menu)) contactMenu = null; };
        // Not awaited: the menu is already visible and the rule request completes in the
        // background.
        if (peer is not null && show is not null && hide is not null) BindPresenceRules(service, active, peer, menu, show, hide);
    }
    /// <summary>
    /// Disabled radio item; BindPresenceRules enables it and sets its checked state once the peer's
    /// rule is known.
    /// </summary>
    static MenuItem PresenceMenuItem(string text) => new()
    {
        Header = text, IsEnabled = false, ToggleType = MenuItemToggleType.Radio, FontFamily = Ui.Font,
        FontSize = 12, MinHeight = 23
    };
    /// <summary>
    /// Loads the peer's presence exception and wires the two radio items to it. The linked source
    /// is cancelled when the network session ends or the menu closes, so a slow request for a
    /// closed menu is abandoned. The Closed handler is detached in the inner finally, before
    /// binding, so it cannot fire after loading is disposed.
    /// </summary>
    async Task BindPresenceRules(TormebexApi service, CancellationTokenSource active, Account peer, ContextMenu menu, MenuItem show, MenuItem hide)
    {
        var loading = CancellationTokenSource.CreateLinkedTokenSource(active.Token);
        try
        {
            menu.Closed += Cancel; PresenceException? rule;
            try { rule = await service.GetPresenceException(peer.Id, loading.Token); }
            catch (OperationCanceledException) when (loading.IsCancellationRequested) { return; }
            catch (Exception failure) when (failure is ApiError or HttpRequestException or IOException or OperationCanceledException or JsonException)
            {
                // Failure is shown as a tooltip on both items, which stay disabled; nothing is
                // written when the menu is already gone.
                if (menu.IsOpen)
                {
                    ToolTip.SetTip(show, "Настройки видимости недоступны."); ToolTip.SetTip(hide, "Настройки видимости недоступны.");
                }
                return;
            }
            finally { menu.Closed -= Cancel; }
            // A result that arrives after the menu closed is discarded.
            if (loading.IsCancellationRequested || !menu.IsOpen) return;
            void Bind(MenuItem item, bool valueShow)
            {
                // An item counts as chosen when the rule points its way.
                var wanted = rule is not null && rule.Allowed == valueShow;
                if (wanted) item.IsChecked = true;
                item.IsEnabled = true;
                item.Click += async (_, _) =>
                {
                    Exception? failure = null;
                    try
                    {
                        // Clicking the already-chosen item sends null, clearing the rule;
                        // otherwise it sends the item's value. Example: rule.Allowed = true checks
                        // "show"; clicking "show" sends null, clicking "hide" sends false. The
                        // rule's version, or 0 without a rule, goes along with the request.
                        await service.SetPresenceException(peer.Id, wanted ? null : valueShow, rule?.Version ?? 0, active.Token);
                    }
                    catch (OperationCanceledException) when (active.IsCancellationRequested) { return; }
                    catch (Exception error) when (error is ApiError or HttpRequestException or IOException or OperationCanceledException or JsonException)
                    {
                        failure = error;
                    }
                    if (failure is not null) Report(failure);
                };
            }
            Bind(show, true); Bind(hide, false);
        }
        finally { loading.Dispose(); }
        void Cancel(object? _, RoutedEventArgs e) => loading.Cancel();
    }
    /// <summary>
    /// Runs a menu action only if active is still the current network source and not cancelled.
    /// Errors are reported only while the session is alive, so failures caused by a disconnect stay
    /// silent.
    /// </summary>
    async Task RunContactAction(CancellationTokenSource active, Func<Task> action)
    {
        if (!ReferenceEquals(network, active) || active.IsCancellationRequested) return;
        try { await action(); }
        catch (OperationCanceledException) when (active.IsCancellationRequested) { }
        catch (Exception failure) { if (!active.IsCancellationRequested) Report(failure); }
    }
    /// <summary>
    /// Stores a local-only alias for the peer, limited to 48 characters. The trimmed text is saved
    /// even when empty, which is the case the hint under the field describes. Nothing is saved if
    /// storage is missing, the prompt is declined or the token was cancelled while it was open.
    /// </summary>
    internal async Task RenameContact(Account peer, Window owner, CancellationToken token)
    {
        if (storage is not { } store) return;
        var input = Ui.Input(peer.Nickname);
        input.Text = Alias(peer);
        input.MaxLength = 48;
        var surface = new StackPanel
        {
            Spacing = 5,
            Children =
            {
                input,
                Ui.Text("Пустое поле вернёт имя из профиля.", 11, color: Ui.Muted)
            }
        };
        if (!await ChatPane.Prompt("Имя контакта на этом компьютере", surface, "Сохранить").ShowDialog<bool>(owner) ||
            token.IsCancellationRequested)
            return;
        store.SetAlias(peer.Id, input.Text?.Trim() ?? "");
        ContactsChanged();
    }
    async Task ChangeRosterSubscription(TormebexApi service, Account peer, bool isFriend, CancellationToken token)
    {
        // The relationship is fetched fresh rather than trusted from the roster, so the prompt
        // reflects the server's current state.
        var relationship = await service.ContactRelationship(peer.Handle, token);
        if (token.IsCancellationRequested) return;
        // Only a non-friend with no follow and no pending request is followed; every other case
        // sends follow = false. Example: not a friend, Requested = true gives follow = false and
        // the button "Отозвать запрос".
        var follow = !isFriend && !relationship.Following && !relationship.Requested;
        var action = isFriend ? "Удалить" : relationship.Requested ? "Отозвать запрос" : follow ? "Подписаться" : "Отписаться";
        var question = Ui.Text($"{DisplayName(peer)}  @{peer.Handle}", 12);
        if (!await ChatPane.Prompt(isFriend ? "Удалить из друзей?" : "Подписка в Lostik", question, action)
                .ShowDialog<bool>(this) || token.IsCancellationRequested)
            return;
        var result = await service.Follow(peer.Handle, follow, token);
        if (token.IsCancellationRequested) return;
        ContactsChanged();
        // The message follows the server's reply, not the requested direction, so a follow that
        // needs approval reads "Запрос отправлен.".
        status.Text = result.Requested ? "Запрос отправлен." : result.Following ? "Вы подписаны." : "Подписка снята.";
    }
    /// <summary>
    /// Unblocking goes straight to Unblock; only blocking asks for confirmation here. After a
    /// block, the roster and the open chat are refreshed.
    /// </summary>
    async Task ChangeRosterBlock(TormebexApi service, Account peer, bool blocked, CancellationToken token)
    {
        if (blocked)
        {
            await Unblock(peer, service, token);
            return;
        }
        var message = Ui.Text($"@{peer.Handle} не сможет писать вам. Lostik снимет подписки друг на друга.");
        message.TextWrapping = TextWrapping.Wrap;
        if (!await ChatPane.Prompt("Заблокировать контакт?", message, "Заблокировать").ShowDialog<bool>(this) ||
            token.IsCancellationRequested)
            return;
        await service.SetBlocked(peer.Handle, true, token);
        if (token.IsCancellationRequested) return;
        ContactsChanged();
        if (chat is not null) await chat.RefreshSelected();
    }
    /// <summary>
    /// Starts from an empty ordinal map, so unreadable JSON, a JSON null or a storage error all
    /// leave no per-contact overrides.
    /// </summary>
    void LoadContactAlerts()
    {
        contactAlerts = new Dictionary<string, ContactAlerts>(StringComparer.Ordinal);
        try
        {
            var raw = storage?.ReadPreference(ContactAlertsKey);
            if (raw is not null) contactAlerts = JsonSerializer.Deserialize<Dictionary<string, ContactAlerts>>(raw) ?? contactAlerts;
        }
        catch (JsonException) { }
        catch (SqliteException) { }
    }
    /// <summary>
    /// Contacts without an entry get DefaultContactAlerts; null fields in the result mean "follow
    /// the global option".
    /// </summary>
    ContactAlerts AlertsFor(string id) => contactAlerts.GetValueOrDefault(id) ?? DefaultContactAlerts;
    /// <summary>
    /// Without an override, online alerts apply only while the Contacts view is shown and the
    /// global option is on.
    /// </summary>
    bool OnlineAlertEnabled(string id) => AlertsFor(id).Online ?? (view == View.Contacts && Options.OnlineAlerts);
    bool StatusAlertEnabled(string id) => AlertsFor(id).Status ?? Options.StatusAlerts;
    /// <summary>
    /// Visible peers plus any contact with an explicit online or status alert turned on, with each
    /// id listed once.
    /// </summary>
    IEnumerable<Account> AlertPeers() => VisiblePeers().Concat(ContactPeers()
        .Where(peer => AlertsFor(peer.Id) is { Online: true } or { Status: true }))
        .DistinctBy(peer => peer.Id);
    /// <summary>
    /// Copies the map, writes the copy, and swaps it in only after the write succeeds, so a
    /// SqliteException leaves the in-memory alerts matching storage.
    /// </summary>
    void SaveContactAlerts(string id, ContactAlerts next)
    {
        if (storage is not { } store) return;
        try
        {
            var changed = new Dictionary<string, ContactAlerts>(contactAlerts, StringComparer.Ordinal) { [id] = next };
            store.WritePreference(ContactAlertsKey, JsonSerializer.Serialize(changed));
            contactAlerts = changed;
            // Turning status alerts on for a peer whose status text is not loaded clears
            // lastStatusFetch and starts a fresh status fetch.
            if (next.Status == true && !moods.ContainsKey(id) && session is { } current)
            {
                lastStatusFetch = null;
                RefreshStatusText(current.Token);
            }
        }
        catch (SqliteException failure) { Report(failure); }
    }
    /// <summary>
    /// Two equal columns: dialog on the left, call on the right. The buttons are kept in fields so
    /// UpdateRosterActions can change them.
    /// </summary>
    Grid CreateRosterActions()
    {
        rosterDialog = RosterIcons.DirectoryAction("Диалог", RosterIcons.Get("conversation"), 16, () => OpenSelection());
        rosterCall = RosterIcons.DirectoryAction("Звонить", LostikPreview.Art.Get("contact-call"), 26, () => CallSelectedContact());
        var grid = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 8, Margin = new(6, 0, 4, 0) };
        Ui.Add(grid, rosterDialog, 0, 0);
        Ui.Add(grid, rosterCall, 0, 1);
        return grid;
    }
    void UpdateRosterActions()
    {
        if (rosterActions is null || rosterDialog is null || rosterCall is null) return;
        rosterActions.IsVisible = view == View.Contacts;
        var entry = (list?.SelectedItem as ListBoxItem)?.Tag as Entry;
        // Offline, the dialog button still works for entries that already have a conversation.
        rosterDialog.IsEnabled = entry is not null && (NetworkEnabled || entry.Conversation is not null);
        rosterCall.IsVisible = CallsAvailable;
        // Calling needs a network, no call already being opened, and a peer other than the current
        // user. An existing conversation must also allow sending and must not be blocked by the
        // user; an entry without a conversation passes this check.
        rosterCall.IsEnabled = NetworkEnabled && !openingRosterCall && (entry?.Person ?? entry?.Conversation?.DirectPeer) is { } peer &&
                               peer.Id != me?.Id && (entry?.Conversation is not { } current ||
                               current.CanSend && !current.BlockedByMe);
    }
    /// <summary>
    /// The guard repeats UpdateRosterActions' conditions because the call can be started while they
    /// no longer hold. openingRosterCall disables the button for the duration, and the finally
    /// restores it on every exit path.
    /// </summary>
    async Task CallSelectedContact()
    {
        if (view != View.Contacts || openingRosterCall || !CallsAvailable || api is not { } service ||
            network is not { } active || (list?.SelectedItem as ListBoxItem)?.Tag is not Entry entry ||
            (entry.Person ?? entry.Conversation?.DirectPeer) is not { } peer || peer.Id == me?.Id) return;
        var token = active.Token;
        openingRosterCall = true;
        UpdateRosterActions();
        try
        {
            // A contact without a conversation gets one created on the server first, so the call
            // has a chat to be placed in.
            var conversation = entry.Conversation ?? await service.StartChat(peer.Handle, token);
            if (token.IsCancellationRequested) return;
            if (conversation.CanSend && !conversation.BlockedByMe) await PlaceCall(conversation, false);
            else if (status is not null) status.Text = "Звонок этому контакту недоступен.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception risk) when (CallFailure(risk))
        {
            if (!token.IsCancellationRequested) Report(risk);
        }
        finally
        {
            openingRosterCall = false;
            UpdateRosterActions();
        }
    }
    /// <summary>
    /// Marks the roster stale and reloads it only when the Contacts view is showing with a network;
    /// otherwise the dirty flag is left for a later load.
    /// </summary>
    internal void RefreshGroupList()
    {
        rosterDirty = true;
        if (view == View.Contacts && NetworkEnabled) LoadList(false, true);
    }
    /// <summary>
    /// showingGroupInvitations prevents a second dialog while one is loading or open. The closed
    /// source is linked to the session and cancelled when the dialog closes, so an in-flight accept
    /// or decline is abandoned with the dialog.
    /// </summary>
    async Task ShowGroupInvitations()
    {
        if (showingGroupInvitations || api is not { } service || session is null) return;
        var token = session.Token;
        showingGroupInvitations = true;
        try
        {
            var invites = await service.GroupInvitations(token);
            if (token.IsCancellationRequested) return;
            var dialog = new Window();
            var closed = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                var rows = new StackPanel { Spacing = 5 };
                var listSurface = Ui.Well(new ScrollViewer
                {
                    Content = rows,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    MaxHeight = 232
                }, padding: 4);
                var message = Ui.PixelText("", 11, color: Ui.Muted);
                message.TextWrapping = TextWrapping.Wrap;
                var close = RosterIcons.DialogAction("Закрыть", 83);
                close.IsCancel = true;
                close.Click += (_, _) => dialog.Close();
                // working lets only one response run at a time across all rows; accepted holds the
                // id of the last invitation accepted.
                var working = false;
                string? accepted = null;
                foreach (var invite in invites)
                {
                    var title = Ui.PixelText(invite.Title, 12, true);
                    title.TextTrimming = TextTrimming.CharacterEllipsis;
                    var from = Ui.PixelText($"От {invite.From}", 11, color: Ui.Muted);
                    from.TextTrimming = TextTrimming.CharacterEllipsis;
                    var accept = RosterIcons.DialogAction("Принять", 83);
                    var reject = RosterIcons.DialogAction("Отклонить", 91);
                    AutomationProperties.SetName(accept, $"Принять приглашение {invite.Title}");
                    AutomationProperties.SetName(reject, $"Отклонить приглашение {invite.Title}");
                    var row = Ui.Well(new StackPanel
                    {
                        Spacing = 3,
                        Children =
                        {
                            title,
                            from,
                            Ui.Row(accept, reject)
                        }
                    }, Ui.Brush("#faf6fc"), 5);
                    // The row remembers its accept button so focus can move to the first remaining
                    // row after a row is removed.
                    row.Tag = accept;
                    async void Respond(bool acceptInvite)
                    {
                        if (working) return;
                        working = true;
                        message.Text = acceptInvite ? "Принимаю…" : "Отклоняю…";
                        Exception? failure = null;
                        try
                        {
                            await service.ChangeGroup(invite.Id, new(acceptInvite ? "accept" : "decline"), closed.Token);
                            if (acceptInvite) accepted = invite.Id;
                            rows.Children.Remove(row);
                            message.Text = rows.Children.Count == 0 ? "Новых приглашений нет." : "";
                            // The dialog closes by itself once the last invitation is handled;
                            // otherwise working is cleared and focus moves on.
                            if (rows.Children.Count == 0) dialog.Close();
                            else { working = false; ((Button)rows.Children[0].Tag!).Focus(); }
                        }
                        catch (OperationCanceledException) when (closed.IsCancellationRequested) { }
                        catch (Exception error) when (CallFailure(error)) { failure = error; }
                        // On failure the row stays, so the user can retry.
                        if (failure is not null)
                        {
                            working = false;
                            message.Text = "Не удалось обработать приглашение.";
                            Report(failure);
                        }
                    }
                    accept.Click += (_, _) => Respond(true);
                    reject.Click += (_, _) => Respond(false);
                    rows.Children.Add(row);
                }
                message.Text = rows.Children.Count == 0 ? "Новых приглашений нет." : "";
                var content = new Grid
                {
                    Margin = new(9),
                    RowDefinitions = new("*,Auto,Auto"),
                    RowSpacing = 7
                };
                // With no invitations only the message and the close button are shown.
                listSurface.IsVisible = rows.Children.Count != 0;
                Ui.Add(content, listSurface); Ui.Add(content, message, 1);
                close.HorizontalAlignment = HorizontalAlignment.Right;
                Ui.Add(content, close, 2);
                DeskChrome.ApplyDialog(dialog, "Приглашения в группы", 354, 296, content, resizable: true);
                // After ApplyDialog, Height and MinHeight are cleared so SizeToContent can fit the
                // window to its content's height.
                dialog.MinHeight = 0;
                dialog.Height = double.NaN;
                dialog.SizeToContent = SizeToContent.Height;
                dialog.Closed += (_, _) => closed.Cancel();
                await dialog.ShowDialog(this);
                // Only the last accepted group is opened after the dialog closes; the group list
                // is refreshed either way once something was accepted.
                if (accepted is not null && !token.IsCancellationRequested)
                {
                    var conversation = await service.Chat(accepted, token);
                    if (!token.IsCancellationRequested) OpenConversation(conversation, true);
                    RefreshGroupList();
                }
            }
            finally { closed.Dispose(); }
        }
        catch (Exception risk) when (CallFailure(risk)) { if (!token.IsCancellationRequested) Report(risk); }
        finally { showingGroupInvitations = false; }
    }
    /// <summary>
    /// Fallback preferences: empty folder list, empty membership map, sort by name.
    /// </summary>
    static RosterPreferences DefaultRoster() => new(true, false, true, RosterSort.Name,
        Array.Empty<ContactFolder>(), new Dictionary<string, string>());
    bool showAvatars => rosterPreferences.Photos;
    /// <summary>
    /// The recent folder starts collapsed on every load. Stored preferences replace the defaults
    /// only when both collections are present and the sort value is a defined RosterSort.
    /// </summary>
    void LoadRosterPreferences()
    {
        collapsedFolders.Clear();
        collapsedFolders.Add(RecentKey);
        rosterPreferences = DefaultRoster();
        try
        {
            var raw = storage?.ReadPreference(RosterPreferenceKey);
            if (raw is not null)
            {
                var loaded = JsonSerializer.Deserialize<RosterPreferences>(raw);
                if (loaded is not null && loaded.Folders is not null && loaded.Membership is not null && Enum.IsDefined(loaded.Sort))
                    rosterPreferences = loaded;
            }
        }
        catch (JsonException) { }
        catch (SqliteException) { }
    }
    /// <summary>
    /// Writes the new preferences first and adopts them only on success. The avatar toggle is set
    /// from showAvatars on both paths, so after a failed write it reflects the unchanged
    /// preferences. With showContacts set and another view active, the view switches to Contacts;
    /// otherwise the roster is repainted.
    /// </summary>
    void SaveRosterPreferences(RosterPreferences next, bool showContacts = false)
    {
        if (storage is not { } store) return;
        try
        {
            store.WritePreference(RosterPreferenceKey, JsonSerializer.Serialize(next));
            rosterPreferences = next;
        }
        catch (SqliteException risk)
        {
            if (avatarToggle is not null) avatarToggle.IsChecked = !showAvatars;
            Report(risk);
            return;
        }
        if (avatarToggle is not null) avatarToggle.IsChecked = !showAvatars;
        if (showContacts && view != View.Contacts) ChangeView(View.Contacts);
        else PaintRoster();
    }
    void SetAvatars(bool visible) => SaveRosterPreferences(rosterPreferences with { Photos = visible });
    /// <summary>
    /// Pressing the button while the menu is open closes it instead of opening a second one.
    /// </summary>
    void ShowRosterMenu(Button anchor)
    {
        if (rosterMenu?.IsOpen == true) { rosterMenu.Close(); return; }
        // The grouping toggle passes its new value as showContacts, so turning grouping on also
        // switches to the Contacts view.
        var menu = DeskMenu.ShowRightAligned(anchor,
            RosterIcons.MenuItem("Добавить контакт", "add-contact", () => _ = AddContact(), true),
            RosterIcons.MenuItem("Добавить группу контактов", "new-group", () => _ = CreateContactFolder(), true),
            RosterMenuHeading("Режимы"),
            DeskMenu.Toggle("Показывать фото", showAvatars, SetAvatars),
            DeskMenu.Toggle("Только онлайн-контакты", rosterPreferences.OnlineOnly,
                enabled => SaveRosterPreferences(rosterPreferences with { OnlineOnly = enabled })),
            DeskMenu.Toggle("Сортировать по группам", rosterPreferences.Grouped,
                enabled => SaveRosterPreferences(rosterPreferences with { Grouped = enabled }, enabled)),
            RosterMenuHeading("Сортировка"),
            SortChoice("По алфавиту", RosterSort.Name),
            SortChoice("По статусу", RosterSort.Status),
            SortChoice("По учётной записи", RosterSort.Handle));
        rosterMenu = menu;
        // Clears the field only when it still refers to this menu, like the contact menu above.
        menu.Closed += (_, _) => { if (ReferenceEquals(rosterMenu, menu)) rosterMenu = null; };
    }
}
