/*
 * Runs one chat tab: a Grid hosting a ChatPreview view with the message feed, composer, reply and
 * attachment rows, call strip and file-transfer card. Refresh pulls the newest history page,
 * unread counts and incremental changes from the API, and merges every message through Put into a
 * sequence-sorted cache and the displayed rows. Composer edits are debounced into LocalStore
 * drafts. Send saves a Pending record before posting, so a failed message can be retried or
 * dropped. The flags writing, uploading, sms and closed gate every action, and Buttons and
 * UpdateFooter recompute the controls after each change. Close cancels the pane's token, saves the
 * draft and frees bitmaps; async paths recheck closed after awaits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LostikPreview;

namespace BelvaRen;

sealed class ChatPane : Grid {
    readonly TormebexApi api;
    readonly Account me;
    Conversation conversation;
    readonly DirectoryWindow directory;
    readonly GroupRoster? groupRoster;
    readonly LocalStore store;
    readonly CancellationTokenSource lifetime;
    readonly Func<bool> isReading;
    readonly Action<Exception> report;
    readonly Action tabChanged;
    /// <summary>
    /// Each PeerTyping call restarts this timer; if no further typing event arrives within 10
    /// seconds, the Tick handler clears IsPeerTyping and updates the tab.
    /// </summary>
    readonly DispatcherTimer typingTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Stopwatch timestamp of the last outgoing typing signal, used to send at most one every 3
    /// seconds; reset to null when the network goes off, so the next keystroke after reconnecting
    /// signals at once.
    /// </summary>
    long? lastTypingSignal;
    /// <summary>
    /// Set while ChangeMode writes a restored draft into the editor, so that programmatic text
    /// change is not sent to the peer as typing.
    /// </summary>
    bool restoringDraft;
    /// <summary>
    /// Ticket counter for unread fetches: each request takes ++unreadRequest and ApplyUnread drops
    /// any response whose ticket is no longer the latest. Example: RefreshUnread takes ticket 3,
    /// then Refresh takes 4; when response 3 arrives late, 3 != 4 and it is ignored.
    /// </summary>
    int unreadRequest;
    /// <summary>
    /// Cache of loaded messages keyed by Sequence in ascending order, so Keys.First() is the oldest
    /// loaded (the LoadOlder cursor) and Keys.Last() the newest (the MarkRead target).
    /// </summary>
    readonly SortedDictionary<long, Message> history = [];
    /// <summary>
    /// Display list bound to the feed, kept in sequence order by Put; updated messages replace
    /// their slot so only that row's template is rebuilt.
    /// </summary>
    readonly ObservableCollection<Message> rows = [];
    /// <summary>
    /// Debounce for draft saving: ScheduleSave restarts it on every edit, and the draft is written
    /// 320 ms after the last one.
    /// </summary>
    readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(320) };
    /// <summary>
    /// Single-slot gate shared by Refresh and LoadOlder; both take it with Wait(0) and return at
    /// once when it is busy, so an overlapping history request is skipped rather than queued.
    /// </summary>
    readonly SemaphoreSlim updates = new(1, 1);
#pragma warning disable CS8618
    readonly ListBox feed;
    readonly Border transferHost = new() { IsVisible = false };
    readonly Border callNotice = new() { IsVisible = false };
    CallSession? call;
    /// <summary>
    /// Sequence of the message whose file card is open in transferHost, 0 when none; Put closes the
    /// card if that message becomes deleted or hidden.
    /// </summary>
    long activeTransferSequence;
    readonly TextBox editor;
    readonly MessageFormat composerFormat = new();
    /// <summary>
    /// Shared line for hints, progress and error text; several paths put ComposerHint back once
    /// nothing is in flight.
    /// </summary>
    readonly TextBlock status = ChatPreview.LiveText("Enter — отправить", 11, "#756c73", false);
    readonly TextBlock pendingText = Ui.Text("", 11, false, Ui.Link);
    readonly TextBlock quoteLabel = Ui.Text("", 11, false, Ui.Link);
    readonly Button retry = Ui.Button("Повторить");
    readonly Button clearPending = Ui.Button("Снять с отправки");
    readonly TextBlock typingLabel = ChatPreview.LiveText("Собеседник печатает…", 11, "#101010", false);
    readonly StackPanel pendingRow;
    readonly StackPanel replyRow;
    /// <summary>
    /// PickAttachment stops adding files at this count, and ShowAttachmentCount shows the number
    /// against it.
    /// </summary>
    const int AttachmentLimit = 6;
    readonly StackPanel attachmentRow = new() { Orientation = Orientation.Horizontal, Spacing = 5, Margin = new Thickness(3, 2) };
    readonly List<ComposeAttachment> attachments = [];
    /// <summary>
    /// Ties an uploaded file to its tile and thumbnail. Dispose clears the Image source before
    /// disposing the bitmap, so the tile no longer points at a freed bitmap.
    /// </summary>
    sealed record ComposeAttachment(MediaFile File, Image Image, Bitmap? Thumbnail, Control Tile) : IDisposable {
        public void Dispose() {
            Image.Source = null;
            Thumbnail?.Dispose();
        }
    }
#pragma warning restore CS8618

    public ChatPreview View { get; }
    /// <summary>
    /// True when the server's newest sequence lies beyond what this pane has marked read;
    /// unreadThrough is 0 when the server reports no unread messages, which makes this false.
    /// </summary>
    public bool HasUnread => unreadThrough > readThrough;
    public bool IsPeerTyping { get; private set; }
    public string Id => conversation.Id;
    public string DisplayName => directory.DisplayName(conversation);
    public Account? Peer => conversation.DirectPeer;
    public IReadOnlyList<Account> GroupMembers => groupRoster?.Members ?? [];
    /// <summary>
    /// History revision from the last Refresh; when the server reports a different one, Refresh
    /// asks for changes within the loaded range.
    /// </summary>
    Revision? revision;
    /// <summary>
    /// Outgoing message persisted in the store and not yet confirmed by the server; while set, new
    /// sends are blocked and the retry row is shown.
    /// </summary>
    Pending? pending;
    CancellationToken Token { get; }
    /// <summary>
    /// Highest sequence seen in the newest history page; stays null until the first Refresh, so the
    /// initial load never raises a new-message notification.
    /// </summary>
    long? latestHistorySequence;
    bool uploading;
    /// <summary>
    /// reply is the quoted message sequence (0 for none); readThrough only grows, as the highest
    /// sequence marked read; unreadThrough is the server's newest sequence while unread messages
    /// exist.
    /// </summary>
    long reply, readThrough, unreadThrough;
    Window Owner => (Window)TopLevel.GetTopLevel(this)!;
    bool hasOlder;
    Bitmap? ownPortrait, peerPortrait;
    /// <summary>
    /// writing is true while a send is in flight, reading while MarkRead runs, closed once Close
    /// ran, and sms while the composer is in SMS mode with its own draft key.
    /// </summary>
    bool writing, reading, closed, sms;
    string SendHint => directory.Options.EnterSends ? "Enter — отправить" : "Ctrl+Enter — отправить";
    /// <summary>
    /// Checks run in order: offline first, then blocked by me, then whether the conversation
    /// accepts messages.
    /// </summary>
    string ComposerHint => directory.NetworkEnabled
        ? conversation.BlockedByMe
            ? "Вы заблокировали собеседника."
            : conversation.CanSend ? SendHint : "Отправка в этот диалог недоступна."
        : "Отключён. Черновик сохраняется.";
    readonly Button voiceCall;
    readonly Button callOptions;
    readonly Button videoCall;

    public ChatPane(
        TormebexApi api,
        Account me,
        Conversation conversation,
        LocalStore store,
        CancellationToken token,
        Func<bool> isReading,
        Action<Exception> report,
        DirectoryWindow directory,
        Action tabChanged,
        Action<string> closeGroupTab) {
        this.api = api;
        this.me = me;
        this.conversation = conversation;
        this.store = store;
        this.isReading = isReading;
        this.report = report;
        this.directory = directory;
        this.tabChanged = tabChanged;
        // A linked source lets Close cancel this pane's requests without touching the parent
        // token, while cancelling the parent still stops them.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        Token = lifetime.Token;
        readThrough = conversation.LastReadSequence;
        // The newest sequence is the exact high-water mark already loaded by
        // the conversation list, without an extra request for the opened tab.
        unreadThrough = conversation.Unread > 0 ? conversation.LastMessageSequence : 0L;
        Width = 577; Height = 492;
        View = new ChatPreview(true);
        Children.Add(View); editor = View.Composer;
        if (OperatingSystem.IsWindows()) new ComposerSpelling(editor);
        View.SetLiveHeader(DisplayName, conversation.Detail);
        // Only group conversations get a roster; its callbacks rename the tab, close it when the
        // group goes away, and open member profiles.
        if (conversation.Group is not null)
            groupRoster = new GroupRoster(
                api, directory, me, Id, Token,
                title => ApplyGroupTitle(title),
                () => closeGroupTab(Id),
                handle => ShowProfile(handle));
        View.LiveMenu = ShowConversationMenu;
        status.Text = ComposerHint;
        View.LiveModeChanged = ChangeMode;
        View.LiveSmileCatalog = insert => SmileCatalog.Show(
            (Window)TopLevel.GetTopLevel(this)!, insert);
        // The template builds each row through BuildMessage; a null item gets an empty Border
        // instead.
        feed = new ListBox { ItemsSource = rows, Background = Ui.Paper,
            BorderThickness = new Thickness(0), Padding = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<Message>((message, _) =>
                message is null ? new Border() : BuildMessage(message))
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(feed, ScrollBarVisibility.Disabled);
        // Any scroll may reach the bottom, so MarkRead runs on each scroll event; it is skipped
        // while a previous MarkRead is still in flight, and MarkRead itself checks AtBottom.
        feed.AddHandler(ScrollViewer.ScrollChangedEvent, (_, _) => {
            if (!reading) _ = MarkRead();
        }, RoutingStrategies.Bubble, false);
        Ui.StyleScrollBar(feed);
        // Theme accent and highlight brushes are set transparent for the feed only, so list items
        // show no selection or hover fill.
        feed.Resources["ThemeAccentBrush4"] = Brushes.Transparent;
        feed.Resources["ThemeControlHighlightMidBrush"] = Brushes.Transparent;
        feed.Resources["ThemeAccentBrush3"] = Brushes.Transparent;
        feed.Resources["ThemeAccentBrush2"] = Brushes.Transparent;
        feed.Focusable = false;
        Button closeReply = Ui.Button("×", () => SetReply(0, "", true));
        AutomationProperties.SetName(closeReply, "Отменить ответ");
        replyRow = Ui.Row((Control)quoteLabel, closeReply);
        replyRow.Background = Ui.Panel;
        // Draft text, reply target and any queued message are read back from the store, so they
        // survive closing and reopening the tab.
        Draft draft = store.ReadDraft(Id); pending = store.ReadPending(Id); reply = draft.ReplyTo;
        SetReply(reply, "", false);
        editor.AcceptsReturn = true; editor.TextWrapping = TextWrapping.Wrap;
        editor.PlaceholderText = "Сообщение"; editor.ClearSelectionOnLostFocus = false;
        editor.MaxLength = 8_000; editor.Text = draft.Body;
        composerFormat.Load(draft.Body, draft.FormatV1); editor.CaretIndex = draft.Body.Length;
        // Tunnel routing sees Enter before the text box turns it into a new line.
        editor.AddHandler(InputElement.KeyDownEvent, async (_, e) => {
            KeyModifiers required = directory.Options.EnterSends ? KeyModifiers.None : KeyModifiers.Control;
            // The modifiers must equal the required set exactly, so Shift+Enter, or plain Enter
            // when Ctrl+Enter sends, falls through and the text box inserts a new line; SMS mode
            // never sends from the keyboard.
            if (sms || e.Key != Key.Enter || e.KeyModifiers != required) return;
            e.Handled = true;
            await Send();
        }, RoutingStrategies.Tunnel);
        // Each edit first reconciles the formatting spans with the new text, then restarts the
        // draft debounce and re-evaluates the send button.
        editor.TextChanged += (_, _) => { composerFormat.Update(editor.Text ?? ""); ScheduleSave(); Buttons(); };
        editor.TextChanging += (_, _) => SignalTyping();
        AutomationProperties.SetName(editor, "Текст сообщения");
        View.LiveSend = () => _ = Send();
        retry.Click += async (_, _) => await Send(true);
        // pending is checked again after the dialog because a retry may have finished while the
        // confirmation was open.
        clearPending.Click += async (_, _) => {
            if (pending is null || writing || !await Confirm("Убрать из очереди?", "Если сервер уже принял сообщение, оно останется в истории.")) return;
            if (pending is null) return;
            try { store.ClearPending(Id, pending.ClientId); pending = null; Buttons(); }
            catch (Exception e) { status.Text = Ui.Error(e); }
        };
        pendingRow = Ui.Row((Control)pendingText, retry, clearPending);
        // Status, typing notice and pending row share one grid cell; UpdateFooter keeps exactly
        // one of them visible.
        Grid statusLine = new();
        statusLine.Children.Add(status);
        statusLine.Children.Add(typingLabel);
        statusLine.Children.Add(pendingRow);
        // Reply row and attachment row share one cell; Buttons hides the reply row whenever
        // attachments are shown.
        Grid footerHost = new();
        footerHost.Children.Add(replyRow);
        footerHost.Children.Add(attachmentRow);
        // Rows: transfer card on top, feed taking the remaining height, then the call notice and
        // the reply/attachment footer.
        Grid center = new() { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto") };
        Ui.Add(center, transferHost, 0); Ui.Add(center, feed, 1); Ui.Add(center, callNotice, 2); Ui.Add(center, footerHost, 3);
        View.BindLive(
            center, statusLine, OpenArchive,
            groupRoster is null ? () => Profile() : groupRoster.OpenManagement,
            () => ((WindowBase)directory).Activate(),
            groupRoster);
        View.BindToolbar(
            () => PickAttachment(),
            () => directory.CreateGroup(Owner),
            ReplyToLatest,
            () => ChangePhoto());
        View.BindFormatting(
            () => ApplyFormat(bold: true),
            () => ApplyFormat(italic: true),
            ChooseTextColor);
        voiceCall = RosterIcons.CallAction(
            "Голосовой звонок", "voice", () => directory.PlaceCall(conversation, false));
        callOptions = new Button();
        AutomationProperties.SetName(callOptions, "Варианты звонка");
        ToolTip.SetTip(callOptions, "Варианты звонка");
        RosterIcons.UseCallSurface(callOptions, HorizontalAlignment.Center);
        callOptions.Padding = new Thickness(0);
        callOptions.Click += (_, _) => DeskMenu.Show(callOptions,
            RosterIcons.MenuItem("Голосовой звонок", "call-accept",
                () => directory.PlaceCall(conversation, false)),
            RosterIcons.MenuItem("Видеозвонок", "call-video-menu",
                () => directory.PlaceCall(conversation, true)));
        videoCall = RosterIcons.CallAction(
            "Видеозвонок", "video", () => directory.PlaceCall(conversation, true));
        View.BindCall(voiceCall, callOptions, videoCall);
        RefreshFormatToolbar();
        saveTimer.Tick += (_, _) => SaveDraft();
        // Typing timeout: fires once, clears the peer typing state and lets the tab refresh its
        // indicator.
        typingTimer.Tick += (_, _) => {
            typingTimer.Stop();
            IsPeerTyping = false;
            UpdateFooter();
            this.tabChanged();
        };
        // Portraits are loaded only for non-group chats; the result is not awaited, and
        // LoadPortraits reports its own errors.
        Buttons(); if (groupRoster is null) _ = LoadPortraits();
    }

    public Task RefreshGroup(bool force = false) =>
        groupRoster?.Refresh(force) ?? Task.CompletedTask;

    public void UpdateGroupPresence() => groupRoster?.UpdatePresence();

    /// <summary>
    /// Ignored after Close, outside groups, or when the title is unchanged; the record
    /// with-expressions build a new Conversation carrying the new group title.
    /// </summary>
    void ApplyGroupTitle(string title) {
        if (closed || conversation.Group is not { } group || group.Title == title) return;
        conversation = conversation with { Group = group with { Title = title } };
        UpdateTitle();
        tabChanged();
    }

    /// <summary>
    /// The old session's LayoutChanged handler is removed before the new one is attached, so only
    /// the current call drives the layout; passing the same session again does nothing.
    /// </summary>
    public void SetCall(CallSession? next) {
        if (ReferenceEquals(call, next)) return;
        if (call is not null) call.LayoutChanged -= UpdateCallLayout;
        call = next;
        if (call is not null) call.LayoutChanged += UpdateCallLayout;
        UpdateCallLayout();
    }

    /// <summary>
    /// Video is handed to the view only while the call shows video. The pane copies the view's
    /// resulting size and tells a hosting ChatWindow so it can resize.
    /// </summary>
    void UpdateCallLayout() {
        View.SetCallLayout(call?.Strip, call?.ShowVideo == true ? call.Video : null);
        Width = View.Width; Height = View.Height;
        callNotice.Child = call?.Notice;
        callNotice.IsVisible = call is not null;
        (TopLevel.GetTopLevel(this) as ChatWindow)?.CallLayoutChanged(this);
    }

    /// <summary>
    /// Posted at Loaded priority so focus is requested after pending layout; a pane closed in the
    /// meantime is skipped.
    /// </summary>
    public void FocusComposer() => Dispatcher.UIThread.Post(() => {
        if (!closed) editor.Focus();
    }, DispatcherPriority.Loaded);

    /// <summary>
    /// Fills the composer only when it is blank and not in SMS mode, then saves at once instead of
    /// waiting for the debounce; focus moves to the composer either way.
    /// </summary>
    public void DraftGreeting(string text) {
        if (!sms && string.IsNullOrWhiteSpace(editor.Text)) {
            editor.Text = text; editor.CaretIndex = text.Length; SaveDraft();
        }
        FocusComposer();
    }

    /// <summary>
    /// Every typing event restarts the 10-second timer, but the footer and tab are only updated on
    /// the change from not typing to typing.
    /// </summary>
    public void PeerTyping() {
        if (closed) return;
        typingTimer.Stop(); typingTimer.Start();
        if (IsPeerTyping) return;
        IsPeerTyping = true; UpdateFooter();
        tabChanged();
    }

    /// <summary>
    /// Sends only when signals are enabled and online, the user is really typing (focused,
    /// non-blank, not restoring a draft), the chat accepts messages and is not with oneself, and at
    /// least 3 seconds have passed since the last signal.
    /// </summary>
    void SignalTyping() {
        if (!directory.NetworkEnabled || !directory.Options.TypingSignals || restoringDraft || closed ||
            sms || writing || !isReading() || !editor.IsFocused ||
            !conversation.CanSend || conversation.Self ||
            string.IsNullOrWhiteSpace(editor.Text) ||
            lastTypingSignal is long sent &&
            Stopwatch.GetElapsedTime(sent) < TimeSpan.FromSeconds(3))
            return;
        lastTypingSignal = Stopwatch.GetTimestamp();
        _ = SendTyping();
    }

    /// <summary>
    /// Best effort: a 2-second timeout linked to the pane token bounds the request, and network,
    /// API and cancellation errors are dropped without a status message.
    /// </summary>
    async Task SendTyping() {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try { await api.SendTyping(Id, timeout.Token); }
        catch (Exception error) when (error is HttpRequestException or ApiError
            or IOException or OperationCanceledException) { return; }
    }

    /// <summary>
    /// Returns true only when this response was applied: the pane is still open and no newer unread
    /// request took a later ticket.
    /// </summary>
    public async Task<bool> RefreshUnread() {
        if (closed) return false;
        int ticket = ++unreadRequest;
        try {
            Conversation info = await api.Chat(Id, Token);
            ApplyUnread(info, ticket);
            return !closed && ticket == unreadRequest;
        }
        catch (OperationCanceledException) when (Token.IsCancellationRequested) {}
        catch (Exception e) { Failed(e); }
        return false;
    }

    /// <summary>
    /// readThrough only moves forward, so a server value older than a local MarkRead cannot undo
    /// it; unreadThrough is replaced. Example: local readThrough 50, server says 45 with 2 unread
    /// and last 52 → readThrough stays 50, unreadThrough becomes 52, HasUnread is true.
    /// </summary>
    void ApplyUnread(Conversation info, int ticket) {
        if (closed || ticket != unreadRequest) return;
        bool had = HasUnread;
        readThrough = Math.Max(readThrough, info.LastReadSequence);
        unreadThrough = info.Unread > 0 ? info.LastMessageSequence : 0L;
        if (had != HasUnread) tabChanged();
    }

    /// <summary>
    /// Direct chats show the contact's state and icon; groups and blocked contacts fall back to the
    /// conversation detail with no icon.
    /// </summary>
    public void UpdateTitle() {
        Account? person = conversation.DirectPeer;
        View.SetLiveTitle(
            DisplayName,
            person is null || conversation.BlockedByMe ? conversation.Detail
                : directory.ContactState(person),
            person is null || conversation.BlockedByMe ? null
                : directory.ContactIcon(person));
    }

    public void UpdateLabels() {
        UpdateTitle();
        // The hint is restored only when no SMS draft, send or queued message owns the status
        // line.
        if (!sms && !writing && pending is null) status.Text = ComposerHint;
    }

    internal Message[] CachedHistory() => history.Values.ToArray();

    /// <summary>
    /// The archive gets lambdas, so it reads the current network state and a fresh snapshot of the
    /// cached history whenever it asks.
    /// </summary>
    void OpenArchive() =>
        new ArchiveWindow(api, conversation, Token,
                          () => directory.NetworkEnabled,
                          () => history.Values.ToArray())
            .ShowDialog(Owner);

    public void UpdateNetworkState() {
        if (!directory.NetworkEnabled) {
            typingTimer.Stop();
            IsPeerTyping = false;
            lastTypingSignal = null;
        }
        if (!sms) status.Text = ComposerHint;
        RefreshFormatToolbar();
        Buttons();
    }

    /// <summary>
    /// Calls are inserted at positions 1 and 2 and the alarm afterwards at 1. With all enabled the
    /// order becomes: write, alarm, voice call, video call, attach file, attach image, mention,
    /// separator, then the profile and archive entries.
    /// </summary>
    void ShowConversationMenu(Button anchor) {
        try {
            List<Control> menu = [
                DeskMenu.Item("Написать сообщение", "pen", () => {
                    View.SetLiveComposerMode(false);
                    FocusComposer();
                }),
                DeskMenu.Item("Прикрепить файл…", "file", () => {
                    View.SetLiveComposerMode(false);
                    _ = PickAttachment();
                }, conversation.CanSend && pending is null && !writing),
                DeskMenu.Item("Прикрепить изображение…", "right-avatars", () => {
                    View.SetLiveComposerMode(false);
                    _ = PickAttachment(true);
                }, conversation.CanSend && pending is null && !writing),
                DeskMenu.Item("Упомянуть контакт…", "contacts", () => _ = ShareContact(), conversation.CanSend),
                new Separator()
            ];
            if (directory.CallsAvailable && (conversation.DirectPeer is not null || conversation.Group is not null)) {
                menu.Insert(1, RosterIcons.MenuItem(
                    "Голосовой звонок", "call-accept",
                    () => directory.PlaceCall(conversation, false),
                    conversation.CanSend));
                menu.Insert(2, RosterIcons.MenuItem(
                    "Видеозвонок", "call-video-menu",
                    () => directory.PlaceCall(conversation, true),
                    conversation.CanSend));
            }
            if (conversation.DirectPeer is not null && directory.BuzzAvailable)
                menu.Insert(1, DeskMenu.Item("Будильник", "buzz", () => _ = SendBuzz(), conversation.CanSend));
            if (conversation.DirectPeer is not null)
                menu.Add(DeskMenu.Item("Анкета", "right-avatars", () => _ = Profile()));
            menu.Add(DeskMenu.Item("Архив сообщений", "history", OpenArchive));
            menu.Add(DeskMenu.Item("Ранние сообщения", "history", () => _ = LoadOlder(), hasOlder));
            if (conversation.DirectPeer is { } person) {
                menu.Add(new Separator());
                menu.Add(DeskMenu.Item("Переименовать у себя…", "pen", () => _ = RenameContact(person)));
                menu.Add(DeskMenu.Item("Подписка…", "add", () => _ = ChangeSubscription(person)));
                bool blocked = conversation.BlockedByMe;
                menu.Add(DeskMenu.Item(blocked ? "Разблокировать…" : "Заблокировать…", "ignore",
                    () => _ = SetBlocked(person, !blocked)));
            }
            menu.Add(new Separator());
            if (!conversation.Self)
                menu.Add(DeskMenu.Toggle("Уведомлять о сообщениях", !store.IsMuted(Id), value => {
                    try { store.SetMuted(Id, !value); }
                    catch (Exception e) { Failed(e); }
                }));
            menu.Add(DeskMenu.Item("Окно контактов", "contacts", () =>
                ((WindowBase)directory).Activate()));
            DeskMenu.Show(anchor, [.. menu]);
        } catch (Exception error) { Failed(error); }
    }

    /// <summary>
    /// A 404 from the server is shown as unavailable in this dialog; the pane token's own
    /// cancellation is silent.
    /// </summary>
    async Task SendBuzz() {
        if (closed || !conversation.CanSend || !directory.BuzzAvailable ||
            conversation.DirectPeer is null) return;
        try {
            await api.SendBuzz(Id, Token);
            if (!closed) status.Text = "Будильник отправлен.";
        } catch (OperationCanceledException) when (Token.IsCancellationRequested) {
        } catch (ApiError e) when (e.Status == System.Net.HttpStatusCode.NotFound) {
            status.Text = "Будильник в этом диалоге недоступен.";
        } catch (Exception error) { Failed(error); }
    }

    internal async Task ShareContact() {
        try {
            Account? person = await new ContactPicker(
                    api, person => directory.Avatar(person, 32),
                    "Упомянуть контакт", "Вставить @логин",
                    Token)
                .ShowDialog<Account?>(Owner!);
            if (closed || person is null) return;
            View.SetLiveComposerMode(false);
            string text = editor.Text ?? "";
            int start = Math.Min(editor.SelectionStart, editor.SelectionEnd);
            int end = Math.Max(editor.SelectionStart, editor.SelectionEnd);
            string leading = start > 0 && !char.IsWhiteSpace(text[start - 1])
                ? " " : "";
            string trailing = end < text.Length && !char.IsWhiteSpace(text[end])
                ? " " : "";
            string mention = leading + "@" + person.Handle + trailing;
            editor.Text = text[..start] + mention + text[end..];
            editor.SelectionStart = editor.SelectionEnd = editor.CaretIndex = start + mention.Length;
            FocusComposer();
        } catch (OperationCanceledException) when (Token.IsCancellationRequested) {
        } catch (Exception error) { Failed(error); }
    }

    async Task RenameContact(Account person) {
        try {
            await directory.RenameContact(person, Owner!, Token);
        } catch (OperationCanceledException) when (Token.IsCancellationRequested) {
        } catch (Exception error) { Failed(error); }
    }

    /// <summary>
    /// The action follows the current relation: a pending request is withdrawn, a follow is
    /// removed, otherwise a follow is requested. Follow is asked for true only when neither
    /// following nor requested.
    /// </summary>
    async Task ChangeSubscription(Account person) {
        try {
            Relationship relation = await api.ContactRelationship(person.Handle, Token);
            if (closed) return;
            string label = relation.Requested ? "Отозвать запрос"
                : relation.Following ? "Отписаться" : "Подписаться";
            if (!await Prompt("Подписка в Lostik", Ui.Text(
                    $"{person.Nickname}  @{person.Handle}"), label).ShowDialog<bool>(Owner!)
                || closed) return;
            Relationship result = await api.Follow(
                person.Handle, !relation.Following && !relation.Requested, Token);
            if (closed) return;
            directory.ContactsChanged();
            status.Text = result.Requested ? "Запрос отправлен."
                : result.Following ? "Вы подписаны." : "Подписка снята.";
        } catch (OperationCanceledException) when (Token.IsCancellationRequested) {
        } catch (Exception error) { Failed(error); }
    }

    /// <summary>
    /// After the server change, Refresh reloads the conversation so BlockedByMe, the title and the
    /// composer hint follow the new state.
    /// </summary>
    async Task SetBlocked(Account person, bool blocked) {
        try {
            string title = blocked ? "Заблокировать контакт?" : "Разблокировать контакт?";
            string detail = blocked
                ? $"@{person.Handle} не сможет писать вам. Lostik также снимет подписки друг на друга."
                : $"Блокировка @{person.Handle} будет снята.";
            if (!await Confirm(title, detail) || closed) return;
            await api.SetBlocked(person.Handle, blocked, Token);
            if (closed) return;
            directory.ContactsChanged();
            await Refresh();
        } catch (OperationCanceledException) when (Token.IsCancellationRequested) {
        } catch (Exception error) { Failed(error); }
    }

    /// <summary>
    /// The own bitmap is held in a local until both loads succeed, so it is disposed on failure or
    /// cancellation; if the pane closed meanwhile, both bitmaps are disposed instead of shown.
    /// </summary>
    async Task LoadPortraits() {
        Bitmap? own = null;
        try {
            own = await api.Avatar(me.AvatarUrl, Token);
            Account? person = conversation.DirectPeer;
            Bitmap? peer = person is null ? null : await api.Avatar(person.AvatarUrl, Token);
            if (closed) {
                peer?.Dispose(); own?.Dispose(); return;
            }
            ownPortrait = own; peerPortrait = peer;
            View.SetLivePortraits(ownPortrait, peerPortrait);
        } catch (OperationCanceledException) when (Token.IsCancellationRequested) {
            own?.Dispose();
        } catch (Exception e) { own?.Dispose(); Failed(e); }
    }

    Task Profile() {
        Account? person = conversation.DirectPeer;
        return person is null
            ? Task.CompletedTask
            : ShowProfile(person.Handle);
    }

    Task ShowProfile(string handle) =>
        !closed && TopLevel.GetTopLevel(this) is Window owner
        ? directory.ShowContactProfile(handle, owner, Failed)
        : Task.CompletedTask;

    /// <summary>
    /// The current draft is saved under the old key before sms flips. SMS drafts live under the id
    /// plus ":sms", and restoringDraft stops the restored text from sending a typing signal.
    /// </summary>
    void ChangeMode(bool isSms) {
        SaveDraft();
        sms = isSms;
        Draft draft = store.ReadDraft(sms ? $"{Id}:sms" : Id);
        reply = draft.ReplyTo;
        replyRow.IsVisible = !sms && reply > 0;
        restoringDraft = true;
        try { editor.Text = draft.Body; }
        finally { restoringDraft = false; }
        composerFormat.Load(draft.Body, draft.FormatV1);
        RefreshFormatToolbar();
        editor.CaretIndex = draft.Body.Length;
        status.Text = sms ? "Черновик SMS" : ComposerHint;
        Buttons();
    }

    public void RefreshFormatToolbar() {
        View.SetFormattingEnabled(!sms && directory.FormatAvailable);
        // The call buttons are checked for null because they are assigned late in the constructor.
        if (voiceCall is not null)
            voiceCall.IsVisible = callOptions.IsVisible = videoCall.IsVisible = directory.CallsAvailable && (
                conversation.DirectPeer is not null || conversation.Group is not null);
        if (voiceCall is not null)
            voiceCall.IsEnabled = callOptions.IsEnabled = videoCall.IsEnabled =
                directory.NetworkEnabled && conversation.CanSend;
    }

    /// <summary>
    /// Bold and italic toggle against the current selection state, so pressing bold twice restores
    /// the text. An empty colour key resets the colour, and a false result from Apply means the
    /// span limit was reached.
    /// </summary>
    void ApplyFormat(bool bold = false, bool italic = false, string? color = null) {
        if (sms || !directory.FormatAvailable || !conversation.CanSend) return;
        composerFormat.Update(editor.Text ?? "");
        int start = Math.Min(editor.SelectionStart, editor.SelectionEnd);
        int end = Math.Max(editor.SelectionStart, editor.SelectionEnd);
        if (start == end) {
            status.Text = "Выделите текст.";
            editor.Focus(); return;
        }
        bool? nextBold = bold ? !composerFormat.IsBold(start, end) : null;
        bool? nextItalic = italic ? !composerFormat.IsItalic(start, end) : null;
        if (composerFormat.Apply(start, end, nextBold, nextItalic, color)) {
            status.Text = bold ? nextBold == true ? "Жирный шрифт" : "Обычный шрифт"
                : italic ? nextItalic == true ? "Курсив" : "Прямой шрифт"
                : color == "" ? "Обычный цвет" : "Цвет текста изменён";
            ScheduleSave();
        } else status.Text = "Слишком много участков форматирования.";
        editor.Focus();
    }

    /// <summary>
    /// The menu is rebuilt on each open, with a default entry whose empty key makes ApplyFormat
    /// reset the colour.
    /// </summary>
    void ChooseTextColor(Button button) {
        if (sms || !directory.FormatAvailable || !conversation.CanSend) return;
        if (editor.SelectionStart == editor.SelectionEnd) {
            status.Text = "Выделите текст.";
            editor.Focus(); return;
        }
        ContextMenu menu = new();
        foreach ((string key, string name, string preview) in
                 MessageFormat.Colors.Prepend(("", "Обычный цвет", "#222222"))) {
            MenuItem item = new() { Header = name, Foreground = new SolidColorBrush(Color.Parse(preview)) };
            item.Click += (_, _) => ApplyFormat(color: key);
            menu.Items.Add(item);
        }
        button.ContextMenu = menu;
        menu.Open(button);
    }

    void ReplyToLatest() {
        if (sms) return;
        // Quotes the newest row that is neither hidden nor deleted.
        Message? latest = rows.LastOrDefault(m => !m.Hidden && !m.Deleted);
        if (latest is null) return;
        SetReply(latest.Sequence, $"{latest.SenderNickname} · {latest.VisibleText}");
        editor.Focus();
    }

    /// <summary>
    /// Image extensions under the "file" kind are reclassified as "post", which raises the size
    /// limit from 2 to 20 MiB. The file is read in 64 KiB chunks and rejected as soon as the total
    /// would exceed the limit, e.g. a 3 MiB non-image fails once it passes 2,097,152 bytes.
    /// </summary>
    async Task<(MediaFile File, Bitmap? Preview)> UploadFile(
        IStorageFile file, string kind, bool preview) {
        await using Stream input = await file.OpenReadAsync();
        if (kind == "file") {
            string extension = Path.GetExtension(file.Name).ToLowerInvariant();
            if (extension is ".jpeg" or ".jpg" or ".png" or ".gif" or ".webp" or ".bmp")
                kind = "post";
        }
        int limitMiB = kind == "file" ? 2 : 20;
        int sizeLimit = limitMiB * 1024 * 1024;
        using MemoryStream buffer = new();
        byte[] bytes = new byte[64 * 1024];
        while (true) {
            int read = await input.ReadAsync(bytes, Token);
            if (read == 0) break;
            if (buffer.Length + read > sizeLimit)
                throw new ArgumentException($"Размер файла должен быть не больше {limitMiB} МиБ.");
            buffer.Write(bytes, 0, read);
        }
        using MemoryStream previewSource = preview && kind == "post"
            ? new MemoryStream(buffer.GetBuffer(), 0, (int)buffer.Length, false)
            : null!;
        // Writing left the buffer positioned at its end, so it is rewound before upload.
        buffer.Position = 0;
        MediaFile uploaded = await api.Upload(buffer, file.Name, kind, me.Id, Token);
        if (string.IsNullOrEmpty(uploaded.Name)) uploaded = uploaded with { Name = file.Name };
        return (uploaded, previewSource is null || !uploaded.IsImage
            ? null : DecodeAttachmentThumbnail(previewSource, uploaded));
    }

    /// <summary>
    /// Cross-multiplying compares the aspect ratio with 124:92 without dividing. Example: 800×400 →
    /// 73600 ≥ 49600, decoded to width 124; 300×600 → 27600 &lt; 74400, decoded to height 92.
    /// Math.Min avoids upscaling, and a decode error yields null so the tile shows the file icon.
    /// </summary>
    static Bitmap? DecodeAttachmentThumbnail(Stream buffer, MediaFile file) {
        const double boundsWidth = 124, boundsHeight = 92;
        try {
            return file.Width * boundsHeight >= file.Height * boundsWidth
                ? Bitmap.DecodeToWidth(buffer, Math.Min(file.Width, (int)boundsWidth),
                    BitmapInterpolationMode.HighQuality)
                : Bitmap.DecodeToHeight(buffer, Math.Min(file.Height, (int)boundsHeight),
                    BitmapInterpolationMode.HighQuality);
        } catch (Exception error) when (
            error is ArgumentException or InvalidOperationException or IOException)
            {}
        return null;
    }

    /// <summary>
    /// The remove button drops the tile from both the list and the row and frees its thumbnail;
    /// during an upload loop the status is left to that loop.
    /// </summary>
    void AddAttachment(MediaFile file, Bitmap? thumbnail) {
        string name = AttachmentCard.FileName(file);
        Image image = new() {
            Source = thumbnail ?? RosterIcons.Get("transfer-file"),
            Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            IsHitTestVisible = false };
        Button remove = DeskChrome.Key("×");
        remove.Width = remove.Height = remove.MinHeight = 15;
        remove.Padding = new Thickness(0);
        remove.HorizontalAlignment = HorizontalAlignment.Right;
        remove.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetName(remove, $"Убрать {name}");
        Grid well = new();
        well.Children.Add(image);
        well.Children.Add(remove);
        TextBlock label = Ui.PixelText(name, 9, false, Ui.Ink);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid tile = new() { Width = 62, RowDefinitions = new RowDefinitions("46,12") };
        Ui.Add(tile, Ui.Well(well, padding: 0), 0);
        Ui.Add(tile, label, 1);
        ToolTip.SetTip(tile, name);
        var added = new ComposeAttachment(file, image, thumbnail, tile);
        remove.Click += (_, _) => {
            attachments.Remove(added);
            attachmentRow.Children.Remove(tile);
            added.Dispose();
            if (!uploading) ShowAttachmentCount();
            Buttons();
        };
        attachments.Add(added);
        attachmentRow.Children.Add(tile);
        Buttons();
    }

    void ShowAttachmentCount() => status.Text = attachments.Count == 0
        ? ComposerHint : $"Вложений: {attachments.Count}/{AttachmentLimit}";

    void ClearAttachments() {
        attachmentRow.Children.Clear();
        foreach (ComposeAttachment file in attachments) file.Dispose();
        attachments.Clear();
    }

    /// <summary>
    /// uploading blocks further picks and sends while files upload one by one. Files past the limit
    /// are skipped, and only the first failure is reported after the loop. Cancellation of the pane
    /// token escapes the inner filter to the outer catch.
    /// </summary>
    internal async Task PickAttachment(bool photo = false) {
        IStorageProvider? storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (uploading || writing || closed || storage is null) return;
        uploading = true; Buttons();
        try {
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions {
                Title = photo ? "Прикрепить изображение" : "Прикрепить файл",
                AllowMultiple = true, FileTypeFilter = photo
                    ? [FilePickerFileTypes.ImageAll] : [FilePickerFileTypes.All]
            });
            (Exception Error, string Name)? failure = null;
            foreach (IStorageFile file in files) {
                using (file) {
                    if (closed) return;
                    if (attachments.Count >= AttachmentLimit) continue;
                    status.Text = "Загрузка…";
                    try {
                        var uploaded = await UploadFile(file, "file", true);
                        if (closed) { uploaded.Preview?.Dispose(); return; }
                        AddAttachment(uploaded.File, uploaded.Preview);
                    } catch (Exception e) when (e is not OperationCanceledException || !Token.IsCancellationRequested) {
                        failure ??= (e, file.Name);
                    }
                }
            }
            if (closed) return;
            if (failure is { } failed) Failed(failed.Error, "Не удалось прикрепить файл", failed.Name);
            else ShowAttachmentCount();
        } catch (OperationCanceledException) when (Token.IsCancellationRequested) {
        } catch (Exception e) { Failed(e, "Не удалось прикрепить файл"); }
        finally { uploading = false; if (!closed) Buttons(); }
    }

    /// <summary>
    /// The new portrait is shown before the previous one is disposed, so the view never holds a
    /// freed bitmap.
    /// </summary>
    async Task ChangePhoto() {
        if (uploading || writing || closed ||
            TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
        uploading = true; Buttons();
        try {
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions {
                Title = "Сменить фото",
                AllowMultiple = false, FileTypeFilter = [FilePickerFileTypes.ImageAll]
            });
            using IStorageFile? file = files.FirstOrDefault();
            if (file is null || closed) return;
            status.Text = "Загрузка…";
            var uploaded = await UploadFile(file, "avatar", false);
            Account updated = await api.ChangeAvatar(uploaded.File.Id, Token);
            Bitmap? own = await api.Avatar(updated.AvatarUrl, Token);
            if (closed) { own?.Dispose(); return; }
            Bitmap? previousOwn = ownPortrait;
            ownPortrait = own;
            View.SetLivePortraits(ownPortrait, peerPortrait);
            previousOwn?.Dispose();
            status.Text = "Фото обновлено";
        } catch (OperationCanceledException) when (Token.IsCancellationRequested) {
        } catch (Exception e) { Failed(e, "Не удалось сменить фото"); }
        finally { uploading = false; if (!closed) Buttons(); }
    }

    /// <summary>
    /// Own messages get a blue header, others red. With attachments the raw Body is rendered, and
    /// the label is dropped when that body is empty. Stored formatting is applied only if
    /// MessageFormat.Matches accepts it for the body, and two or more images, all of them images,
    /// go into a wrapping gallery.
    /// </summary>
    Control BuildMessage(Message message) {
        StackPanel panel = new() { Spacing = 0, Margin = new Thickness(4, 2, 4, 7) };
        bool own = message.SenderId == me.Id;
        string name = message.SenderNickname is { Length: > 0 } sender
            ? sender : own ? me.Nickname : conversation.Name;
        string time = message.CreatedAt.ToLocalTime().ToString("HH:mm");
        string edited = message.UpdatedAt is not null && !message.Deleted && !message.Hidden
            ? " · изменено" : "";
        panel.Children.Add(ChatPreview.LiveText(
            $"{name} ({time}) :{edited}", 12,
            own ? "#0000ff" : "#d80000", true));
        if (!message.Hidden && !message.Deleted && message.ReplyTo is { } quote) {
            TextBlock quoteText = Ui.Text($"{quote.SenderNickname} · {quote.Body}", 11, false, Ui.Link);
            quoteText.MaxLines = 2;
            quoteText.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(Ui.Well(quoteText, Ui.Panel, 3));
        }
        MediaFile[] files = Attachments(message);
        string body = files.Length == 0 ? message.VisibleText : message.Body;
        FormatSpan[]? formatting = !message.Hidden && !message.Deleted &&
            MessageFormat.Matches(body, message.FormatV1) ? message.FormatV1 : null;
        TextBlock label = formatting is null
            ? ChatPreview.LiveText("", 12, "#101010", false)
            : Ui.Text("");
        SmileCatalog.Render(label, body, handle => ShowProfile(handle), formatting);
        label.TextWrapping = TextWrapping.Wrap;
        if (files.Length == 0 || !string.IsNullOrEmpty(message.Body)) panel.Children.Add(label);
        WrapPanel? imageRow = null;
        if (files.Length > 1 && files.All(file => file.IsImage)) {
            imageRow = new WrapPanel {
                Orientation = Orientation.Horizontal, ItemSpacing = 4, LineSpacing = 3 };
            panel.Children.Add(imageRow);
        }
        foreach (MediaFile file in files) {
            if (file.IsImage)
                (imageRow?.Children ?? panel.Children).Add(
                    new AttachmentCard(api, file, Token, null, imageRow is not null));
            else panel.Children.Add(AttachmentCard.HistoryLink(file, () =>
                ShowTransfer(message.Sequence, file)));
        }
        // Hidden and deleted messages get no context menu; edit and delete are offered only on
        // one's own messages.
        if (!message.Hidden && !message.Deleted) {
            var menu = new ContextMenu();
            var reply = new MenuItem { Header = "Ответить" };
            reply.Click += (_, _) => { SetReply(message.Sequence, $"{name} · {message.VisibleText}"); editor.Focus(); };
            var copy = new MenuItem { Header = "Копировать текст" };
            copy.Click += async (_, _) => {
                try {
                    if (TopLevel.GetTopLevel(this)?.Clipboard is { } target)
                        await target.SetTextAsync(message.VisibleText);
                }
                catch (Exception e) { status.Text = Ui.Error(e); }
            };
            menu.Items.Add(reply);
            menu.Items.Add(copy);
            if (own) {
                var change = new MenuItem { Header = "Изменить" };
                change.Click += async (_, _) => await Edit(message);
                var remove = new MenuItem { Header = "Удалить" };
                remove.Click += async (_, _) => await Remove(message);
                menu.Items.Add(change);
                menu.Items.Add(remove);
            }
            panel.ContextMenu = menu;
        }
        return panel;
    }

    /// <summary>
    /// Hidden or deleted messages show no files; otherwise the Attachments array wins, with the
    /// single Attachment as fallback.
    /// </summary>
    static MediaFile[] Attachments(Message message) =>
        message.Hidden || message.Deleted ? []
        : message.Attachments is not { Length: > 0 } files
            ? message.Attachment is { } one ? [one] : []
            : files;

    /// <summary>
    /// Only one transfer card exists: an open one has its transfer cancelled before being replaced.
    /// </summary>
    void ShowTransfer(long sequence, MediaFile file) {
        if (transferHost.Child is AttachmentCard current) current.CancelTransfer();
        activeTransferSequence = sequence;
        transferHost.Child = new AttachmentCard(
            api, file, Token, CloseTransfer);
        transferHost.IsVisible = true;
    }

    void CloseTransfer() {
        if (transferHost.Child is AttachmentCard current) current.CancelTransfer();
        transferHost.Child = null;
        transferHost.IsVisible = false;
        activeTransferSequence = 0;
    }

    /// <summary>
    /// Nothing is sent when the dialog is cancelled, the text is blank or the trimmed text equals
    /// the current body; the server's answer is merged through Put.
    /// </summary>
    async Task Edit(Message message) {
        TextBox input = Ui.Input("Текст сообщения"); input.Text = message.Body;
        input.AcceptsReturn = true; input.TextWrapping = TextWrapping.Wrap; input.MinHeight = 90;
        if (!await Prompt("Изменить сообщение", input, "Сохранить").ShowDialog<bool>(
                (Window)TopLevel.GetTopLevel(this)!) || string.IsNullOrWhiteSpace(input.Text) ||
            input.Text.Trim() == message.Body) return;
        try { Put(await api.Edit(Id, message, input.Text.Trim(), Token)); }
        catch (OperationCanceledException) when (Token.IsCancellationRequested) {}
        catch (Exception error) { Failed(error); }
    }

    async Task Remove(Message message) {
        if (!await Confirm("Удалить сообщение?", "Сервер уберёт его из переписки для всех участников.")) return;
        try { Put(await api.Delete(Id, message, Token)); }
        catch (OperationCanceledException) when (Token.IsCancellationRequested) {}
        catch (Exception error) { Failed(error); }
    }

    Task<bool> Confirm(string title, string detail) {
        TextBlock text = Ui.Text(detail); text.TextWrapping = TextWrapping.Wrap;
        return Prompt(title, text, "Подтвердить")
            .ShowDialog<bool>((Window)TopLevel.GetTopLevel(this)!);
    }

    /// <summary>
    /// OK is the default button except for a multiline text box, so Enter can add new lines there.
    /// A close-only label shows no cancel button, and the height follows the content.
    /// </summary>
    internal static Window Prompt(string title, Control content, string accept) {
        Window dialog = new();
        StackPanel root = new() { Margin = new Thickness(8), Spacing = 7 };
        Button ok = RosterIcons.EnamelButton(accept,
            Math.Max(90, accept.Length * 7 + 18));
        ok.IsDefault = content is not TextBox { AcceptsReturn: true };
        ok.Click += (_, _) => dialog.Close(true);
        Button cancel = RosterIcons.DialogAction("Отмена", 77);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => dialog.Close(false);
        StackPanel buttons = accept == "Закрыть"
            ? Ui.Row(ok) : Ui.Row(ok, cancel);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        root.Children.Add(Ui.Well(content, padding: 6));
        root.Children.Add(buttons);
        DeskChrome.ApplyDialog(dialog, title, 335, 150, root, resizable: true);
        dialog.MinHeight = 0;
        dialog.Height = double.NaN;
        dialog.SizeToContent = SizeToContent.Height;
        return dialog;
    }

    /// <summary>
    /// The bottom check is taken before loading, so new messages only scroll into view if the user
    /// was already at the end. A different revision fetches changes for the loaded range (a reset
    /// empties the cache); hasOlder comes from the first page only.
    /// </summary>
    public async Task Refresh() {
        if (closed || !directory.NetworkEnabled || !updates.Wait(0)) return;
        try {
            await RefreshGroup();
            if (closed) return;
            bool follow = AtBottom();
            HistoryPage latest = await api.History(Id, 0, Token);
            if (closed || !directory.NetworkEnabled) return;
            int unreadTicket = ++unreadRequest;
            Conversation info = await api.Chat(Id, Token);
            if (closed || !directory.NetworkEnabled) return;
            ApplyUnread(info, unreadTicket);
            if (revision is not null && latest.Revision is not null && revision != latest.Revision && history.Count > 0) {
                HistoryChanges changes = await api.Changes(Id, revision, history.Keys.First(), history.Keys.Last(), Token);
                if (closed) return;
                if (changes.Reset) { history.Clear(); rows.Clear(); }
                else foreach (Message item in changes.Items) Put(item);
            }
            bool securityChanged = conversation.BlockedByMe != info.BlockedByMe;
            bool titleChanged = conversation.Group?.Title != info.Group?.Title;
            conversation = info;
            if (securityChanged || titleChanged) UpdateTitle();
            if (titleChanged) tabChanged();
            if (history.Count == 0) hasOlder = latest.HasMore;
            foreach (Message item in latest.Items) Put(item);
            // Notifies only for a visible peer message newer than both the previous newest page
            // and the server's read mark, and never on the first load, when latestHistorySequence
            // is still null.
            if (latestHistorySequence is { } previousLatest && isReading()) {
                Message? peerMessage = latest.Items
                    .Where(item => item.Sequence > previousLatest &&
                                   item.Sequence > info.LastReadSequence &&
                                   item.SenderId != me.Id &&
                                   !item.Hidden && !item.Deleted)
                    .MaxBy(item => item.Sequence);
                if (peerMessage is not null)
                    directory.ReceiveMessage(Id, peerMessage.Sequence);
            }
            // While following the end and no download is running, a new newest message with a
            // non-image file opens its transfer card; otherwise an open card closes.
            if (follow && transferHost.Child is not AttachmentCard { IsReceiving: true } &&
                latest.Items.MaxBy(item => item.Sequence) is { } newestMessage &&
                newestMessage.Sequence > (latestHistorySequence ?? 0)) {
                if (Attachments(newestMessage).FirstOrDefault(file => !file.IsImage) is { } file)
                    ShowTransfer(newestMessage.Sequence, file);
                else if (transferHost.IsVisible) CloseTransfer();
            }
            latestHistorySequence = Math.Max(latestHistorySequence ?? 0,
                latest.Items.Count == 0 ? 0 : latest.Items.Max(item => item.Sequence));
            revision = latest.Revision;
            // A quoted message that became hidden or deleted clears the reply; otherwise the quote
            // text is refreshed.
            if (reply > 0 && history.TryGetValue(reply, out Message? quote))
                SetReply(quote.Hidden || quote.Deleted ? 0 : reply, $"{quote.SenderNickname} · {quote.VisibleText}", false);
            if (follow) ScrollToEnd();
            Buttons();
            if (!writing && pending is null && !sms) status.Text = ComposerHint;
        } catch (OperationCanceledException) when (Token.IsCancellationRequested) {
        } catch (Exception e) {
            // A 404 means the conversation is gone: the cache is emptied and sending is disabled.
            if (e is ApiError { Status: System.Net.HttpStatusCode.NotFound }) {
                history.Clear(); rows.Clear(); hasOlder = false;
                conversation = conversation with { CanSend = false };
                Buttons();
            }
            Failed(e);
        } finally { updates.Release(); }
    }

    /// <summary>
    /// The oldest loaded sequence is the cursor; the previous first message is scrolled back into
    /// view after layout, so the reader stays in place.
    /// </summary>
    internal async Task LoadOlder() {
        if (closed || !directory.NetworkEnabled || !hasOlder || history.Count == 0 ||
            !updates.Wait(0)) return;
        try {
            long cursor = history.Keys.First(); Message first = history.Values.First();
            HistoryPage next = await api.History(Id, cursor, Token);
            foreach (Message item in next.Items) Put(item);
            hasOlder = next.HasMore;
            Dispatcher.UIThread.Post(() => feed.ScrollIntoView(first), DispatcherPriority.Loaded);
        }
        catch (OperationCanceledException) when (Token.IsCancellationRequested) {}
        catch (Exception e) { Failed(e); }
        finally { updates.Release(); }
    }

    /// <summary>
    /// An older version is ignored. Record equality compares arrays by reference, so the
    /// with-expression copies the old arrays and SequenceEqual compares their contents. New items
    /// are placed by scanning back from the end: rows 10,12,15 plus 13 gives 10,12,13,15.
    /// </summary>
    void Put(Message item) {
        if (item.Sequence == activeTransferSequence && (item.Deleted || item.Hidden))
            CloseTransfer();
        if (history.TryGetValue(item.Sequence, out Message? old)) {
            if (old.Version > item.Version || old == item with {
                Attachments = old.Attachments, FormatV1 = old.FormatV1
            } &&
                (old.Attachments ?? []).SequenceEqual(item.Attachments ?? []) &&
                (old.FormatV1 ?? []).SequenceEqual(item.FormatV1 ?? [])) return;
            int index = rows.IndexOf(old); history[item.Sequence] = item; if (index >= 0) rows[index] = item; return;
        }
        history[item.Sequence] = item;
        int position = rows.Count;
        while (position > 0 && rows[position - 1].Sequence > item.Sequence) position--;
        rows.Insert(position, item);
    }

    ScrollViewer? Scroll => feed.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
    /// <summary>
    /// No scroll viewer counts as bottom; otherwise within 4 pixels of the end.
    /// </summary>
    bool AtBottom() => Scroll is not { } scroll || scroll.Extent.Height - scroll.Viewport.Height - scroll.Offset.Y < 4;
    void ScrollToEnd() => Dispatcher.UIThread.Post(() => {
        if (!closed && rows.Count > 0) { feed.ScrollIntoView(rows[^1]); _ = MarkRead(); }
    }, DispatcherPriority.Loaded);

    /// <summary>
    /// Marks the newest loaded sequence, and only when the pane is visible to the user, scrolled to
    /// the bottom, and that sequence is past readThrough; reading prevents a second call
    /// overlapping.
    /// </summary>
    public async Task MarkRead() {
        if (closed || reading || !isReading() || !AtBottom() || history.Count == 0) return;
        long through = history.Keys.Last(); if (through <= readThrough) return;
        reading = true;
        try {
            await api.MarkRead(Id, through, Token);
            if (Token.IsCancellationRequested) return;
            bool had = HasUnread; readThrough = Math.Max(readThrough, through);
            if (had != HasUnread) tabChanged();
            directory.MessagesRead(Id, through);
        }
        catch (OperationCanceledException) when (Token.IsCancellationRequested) {}
        catch (Exception e) { Failed(e); }
        finally { reading = false; }
    }

    /// <summary>
    /// again = true retries the stored pending message and requires one; a new send requires none.
    /// New text is limited to 4,000 runes and 64 formatting spans. The pending record is saved
    /// before posting, so an interrupted send can be retried.
    /// </summary>
    async Task Send(bool again = false) {
        if (sms || closed || !directory.NetworkEnabled || writing || uploading || !conversation.CanSend || (again ? pending is null : pending is not null)) return;
        string text = editor.Text?.Trim() ?? "";
        if (!again && (text.Length == 0 && attachments.Count == 0 ||
                       text.EnumerateRunes().Count() > 4_000)) return;
        composerFormat.Update(editor.Text ?? "");
        FormatSpan[]? formatting = !again && directory.FormatAvailable
            ? composerFormat.Spans(true) : null;
        if (formatting?.Length > 64) {
            status.Text = "Слишком много участков форматирования.";
            return;
        }
        bool requested = false; writing = true; Buttons();
        try {
            if (!again) {
                Pending created = new Pending(Guid.NewGuid().ToString(), text, reply, conversation.VisibleFrom,
                    [.. attachments.Select(file => file.File.Id)], formatting);
                store.SavePending(Id, created);
                pending = created;
            }
            Pending item = pending!; status.Text = "Отправка…"; requested = true;
            Message message = await api.Post(Id, new SendRequest(
                item.Body, item.ClientId, me.Id, item.VisibleFrom, item.ReplyTo,
                item.AttachmentIds.Length == 0 ? null : item.AttachmentIds,
                directory.FormatAvailable ? item.FormatV1 : null), Token);
            store.ClearPending(Id, item.ClientId); pending = null;
            if (closed) return;
            directory.SentMessage();
            Put(message); ClearAttachments();
            // The composer is cleared only if it still holds the sent text and reply, so typing
            // done during the send is kept.
            if (string.Equals(editor.Text?.Trim(), item.Body, StringComparison.Ordinal) && reply == item.ReplyTo) {
                composerFormat.Load("", null); editor.Clear(); SetReply(0, "", false); SaveDraft();
            }
            status.Text = SendHint; ScrollToEnd(); editor.Focus();
        }
        catch (OperationCanceledException) when (Token.IsCancellationRequested) {}
        catch (Exception e) {
            // Client errors other than 408 and 429 drop the queued message, since retrying would
            // fail again; timeouts, throttling and server errors keep it for retry.
            if (requested && pending is not null && e is ApiError denied && (int)denied.Status is >= 400 and < 500 and not 408 and not 429)
                try { store.ClearPending(Id, pending.ClientId); pending = null; }
                catch (Microsoft.Data.Sqlite.SqliteException) {}
            Failed(e, "Сообщение не отправлено");
        }
        finally { writing = false; if (!closed) Buttons(); }
    }

    void SetReply(long sequence, string title, bool save = true) {
        reply = sequence;
        // The reply row stays hidden in SMS mode and while attachments are shown.
        replyRow.IsVisible = !sms && sequence > 0 && attachments.Count == 0;
        quoteLabel.Text = title.Length == 0 ? "Ответ на сообщение" : title.Replace('\n', ' ');
        quoteLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        quoteLabel.MaxWidth = 380;
        if (save) { ScheduleSave(); Buttons(); }
    }

    void Buttons() {
        string text = editor.Text?.Trim() ?? ""; editor.IsReadOnly = !sms && !conversation.CanSend;
        // Take(4001) bounds the rune count, so a 5,000-rune text counts to 4,001 and disables
        // sending.
        View.SetLiveSendEnabled(!sms && directory.NetworkEnabled && conversation.CanSend && !writing &&
                       !uploading && pending is null &&
                       (text.Length > 0 || attachments.Count > 0) && text.EnumerateRunes().Take(4_001).Count() <= 4_000);
        UpdateFooter();
        attachmentRow.IsVisible = !sms && attachments.Count > 0 && pending is null && !writing;
        replyRow.IsVisible = !sms && reply > 0 && !attachmentRow.IsVisible;
        retry.IsEnabled = directory.NetworkEnabled && conversation.CanSend && !writing && !uploading;
        clearPending.IsEnabled = !writing;
        pendingText.Text = writing ? "В очереди" : "Ждёт отправки";
    }
    /// <summary>
    /// Priority: pending row first, then the peer typing notice, then status.
    /// </summary>
    void UpdateFooter() {
        pendingRow.IsVisible = !sms && pending is not null;
        typingLabel.IsVisible = IsPeerTyping && !pendingRow.IsVisible;
        status.IsVisible = !pendingRow.IsVisible && !typingLabel.IsVisible;
    }

    void ScheduleSave() { if (!closed) { saveTimer.Stop(); saveTimer.Start(); } }
    void SaveDraft() {
        saveTimer.Stop();
        try {
            string body = editor.Text ?? "";
            composerFormat.Update(body);
            // SMS drafts are saved under their own key; a storage failure is only shown in the
            // status line.
            store.SaveDraft(sms ? $"{Id}:sms" : Id, new Draft(body, reply, composerFormat.Spans(false)));
        } catch (Exception e) { status.Text = Ui.Error(e); }
    }
    void Failed(Exception error) => Failed(error, null);
    /// <summary>
    /// Network errors while offline show the offline hint. A 401 goes to the report callback, and a
    /// dialog opens only for a named action in a visible window.
    /// </summary>
    void Failed(Exception error, string? action, string? subject = null) {
        if (closed) return;
        bool offline = !directory.NetworkEnabled &&
                       error is HttpRequestException or OperationCanceledException or IOException;
        string message = offline ? ComposerHint : Ui.Error(error);
        status.Text = message;
        if (error is ApiError { Status: System.Net.HttpStatusCode.Unauthorized }) report(error);
        else if (!offline && action is not null &&
                 TopLevel.GetTopLevel(this) is Window host && host.IsVisible)
            ErrorDialog.Show(host, action, message, subject);
    }
    /// <summary>
    /// closed is set first so pending async continuations bail out. The draft is saved before the
    /// token is cancelled, and the view drops its portraits before they are disposed.
    /// </summary>
    public void Close() {
        if (closed) return;
        closed = true;
        call?.PauseCamera();
        call?.PauseShare();
        SetCall(null);
        CloseTransfer();
        typingTimer.Stop();
        SaveDraft(); lifetime.Cancel(); ClearAttachments();
        View.SetLivePortraits(null, null);
        ownPortrait?.Dispose(); peerPortrait?.Dispose();
        lifetime.Dispose();
    }
}
