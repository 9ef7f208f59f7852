/*
 * Runs the window's birthday reminders, its calls and its choice of connection mode.
 * RefreshBirthdays fetches reminders and refills a queue, and ShowNextBirthday shows one queued
 * reminder at a time in a popup. Each popup's Closed handler posts the next one. Calls start from
 * PlaceCall or SyncCall, and both lead into ShowCall, which holds a single callWindow until that
 * window's Ended event clears it. SelectConnection either tears everything down for Disconnected
 * or sets invisibility and starts the network, whose token StartNetwork links to the session.
 * PaintConnection turns the requested mode and the connection state into status text and an icon.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LostikPreview;

namespace BelvaRen;

sealed partial class DirectoryWindow : Window
{
    /// <summary>
    /// Mode the user last chose. While it is Disconnected, PaintConnection shows the disconnected
    /// text whatever connectionState says.
    /// </summary>
    private ConnectionMode requestedMode = ConnectionMode.Online;
    private bool desktopPresenceAvailable;
    /// <summary>
    /// Invisibility the connection currently shows. If it differs from a requested Invisible mode
    /// while presence is available, PaintConnection reports that the switch is in progress.
    /// </summary>
    private bool appliedInvisible;
    private const string ContactAlertsKey = "contact-alerts";
    private ContextMenu? contactMenu;
    private Grid? rosterActions;
    private Button? rosterDialog;
    private Button? rosterCall;
    private bool openingRosterCall;
    private bool showingGroupInvitations;
    private const string RosterPreferenceKey = "contact-list-view";
    private const string FriendsKey = "friends";
    private const string TemporaryKey = "temporary";
    private const string RecentKey = "recent";
    private ToggleButton? avatarToggle;
    private ContextMenu? rosterMenu;
    private int statusRevision;
    private bool writingStatus;
    private readonly string defaultOrigin;
    private readonly string stateDir;
    private readonly ThemeSettings theme;
    private bool checkingUpdate;
    private CancellationTokenSource? session;
    /// <summary>
    /// Linked to session, so cancelling the session also stops the network. NetworkEnabled is true
    /// only while this exists and is not cancelled.
    /// </summary>
    private CancellationTokenSource? network;
    private TormebexApi? api;
    private SavedSignIn signInStore = null!;
    private SessionCookies? savedSession;
    private Account? me;
    private LocalStore? storage;
    private ChatWindow? chat;
    private TextBlock status = null!;
    private TextBlock connection = null!;
    private Image connectionIcon = null!;
    private TextBlock sectionName = null!;
    private TextBlock sectionDisclosure = null!;
    private Grid sectionRow = null!;
    private bool rosterDirty = true;
    private long lastRosterLoad;
    private TextBlock inboxText = null!;
    private ToggleButton speaker = null!;
    private Button add = null!;
    private ListBox list = null!;
    private TextBox filter = null!;
    private Button more = null!;
    private Button open = null!;
    private MessageNotice? notice;
    private (string Device, long Message)? noticeMessage;
    private readonly MessageAttention attention;
    private readonly TrayStatusMenu trayStatusMenu;
    private readonly Action<bool> playMessageSound;
    private View view = View.Empty;
    private int request;
    private bool refreshing;
    private bool refreshAgain;
    private int inboxRequest;
    private long? lastStatusFetch;
    private int statusRequest;
    private Window? buzzingWindow;
    private BirthdayReminder? birthdayCurrent;
    private BirthdayPopup? birthdayPopup;
    private BirthdayDate? ownBirthday;
    private DateOnly birthdayDay;
    /// <summary>
    /// Limits unforced birthday reads to one every 45 seconds within the same day.
    /// </summary>
    private DateTimeOffset birthdayNextCheck;
    private bool birthdaysAvailable;
    /// <summary>
    /// Not null while a birthday read is running. Unforced refreshes return early while it is set.
    /// </summary>
    private CancellationTokenSource? birthdayRead;
    async Task RefreshBirthdays(CancellationToken token, bool force = false)
    {
        if (!birthdaysAvailable || token.IsCancellationRequested || api is not { } service || storage is not { } store) return;
        var day = DateOnly.FromDateTime(DateTime.Today);
        var now = DateTimeOffset.UtcNow;
        // Unforced calls skip while a read runs, or on the same day before the next check time; a
        // new day always reads. Example: a call 30 seconds after a read returns here, and one 50
        // seconds after it reads again.
        if (!force && (birthdayRead is not null || day == birthdayDay && now < birthdayNextCheck)) return;
        birthdayRead?.Cancel();
        // Linking to the caller's token lets a session cancel stop this read. A later forced
        // refresh also cancels it through birthdayRead before starting its own.
        using var read = CancellationTokenSource.CreateLinkedTokenSource(token);
        birthdayRead = read;
        // Set before the await so refreshes that arrive during the read are throttled.
        birthdayNextCheck = now.AddSeconds(45);
        // Computed before birthdayDay is overwritten, so it tells whether the date rolled over
        // since the last read.
        var newDay = day != birthdayDay;
        birthdayDay = day;
        try
        {
            // Asks for reminders up to BirthdayDays ahead, clamped to 0–365. With alerts off, the
            // window passed is 0.
            var list = await service.Birthdays(day, Options.BirthdayAlerts ? Math.Clamp(Options.BirthdayDays, 0, 365) : 0, read.Token);
            if (read.IsCancellationRequested) return;
            ownBirthday = list.Own;
            // Sorting by days left, then by name, gives a fixed order, so the SequenceEqual below
            // only sees real changes.
            var items = list.Items.OrderBy(item => item.DaysUntil).ThenBy(item => DisplayName(item.Person)).ToArray();
            if (!birthdays.SequenceEqual(items))
            {
                birthdays = items;
                PaintRoster();
            }
            // Ids that were queued before the refresh. Captured before Clear so queued people stay
            // queued on the same day.
            var previous = birthdayQueue.Select(item => item.Person.Id).ToHashSet(StringComparer.Ordinal);
            birthdayQueue.Clear();
            foreach (var item in items)
            {
                // Skips everyone when alerts are off, and skips the person already shown today.
                // Otherwise it enqueues someone who was already queued today, or anyone Due says
                // is due. On a new day, only Due decides.
                if (!Options.BirthdayAlerts || !newDay && birthdayCurrent?.Person.Id == item.Person.Id ||
                    !(!newDay && previous.Contains(item.Person.Id) || Due(item, store, now))) continue;
                birthdayQueue.Enqueue(item);
            }
            // Cleared after the first successful pass, so BirthdayEachLogin forces alerts only
            // once per sign-in.
            birthdayLogin = false;
            // Closes the open popup on a new day, when alerts are off, or when its reminder is no
            // longer listed. Its Closed handler then moves on to the next one.
            if (birthdayCurrent is not null && (newDay || !Options.BirthdayAlerts || !items.Contains(birthdayCurrent)))
                birthdayPopup?.Close();
            ShowNextBirthday();
        }
        catch (Exception error) when (error is ApiError or HttpRequestException or IOException or System.Text.Json.JsonException or OperationCanceledException)
        {
            // Only forced refreshes, such as those from the settings window, report errors.
            // Background reads fail silently and retry on a later call.
            if (force && !read.IsCancellationRequested) Report(error);
        }
        finally
        {
            // A newer read may have replaced birthdayRead, so only this read's own entry is
            // cleared.
            if (birthdayRead == read) birthdayRead = null;
        }
    }

    /// <summary>
    /// One key per person and per birthday date, the date being birthdayDay plus DaysUntil.
    /// Example: DaysUntil 3 gives the date three days after today, so a birthday in another year
    /// gets its own key.
    /// </summary>
    string BirthdayKey(BirthdayReminder item) =>
        FormattableString.Invariant($"birthday-alert-{item.Person.Id}-{birthdayDay.AddDays(item.DaysUntil):yyyy-MM-dd}");

    /// <summary>
    /// Due when EachLogin applies on the first pass, or when no valid shown-time is stored.
    /// Otherwise it is due once the repeat interval has passed: 1–24 hours when repeat is on, 24
    /// when off. Example: shown 5 hours ago with a 4-hour repeat is due; with repeat off it is not.
    /// </summary>
    bool Due(BirthdayReminder item, LocalStore store, DateTimeOffset now)
    {
        if (birthdayLogin && Options.BirthdayEachLogin) return true;
        if (!DateTimeOffset.TryParse(store.ReadPreference(BirthdayKey(item)),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var shown)) return true;
        var hours = Options.BirthdayRepeat ? Math.Clamp(Options.BirthdayHours, 1, 24) : 24;
        return now - shown >= TimeSpan.FromHours(hours);
    }

    void ShowNextBirthday()
    {
        // Only one popup at a time. The current popup's Closed handler calls this again.
        if (birthdayPopup is not null) return;
        // The null-conditional check is true when the session is null or cancelled. With nothing
        // to show, the birthday attention flag is cleared.
        if (storage is null || session?.IsCancellationRequested != false || !birthdayQueue.TryDequeue(out var item))
        {
            attention.SetBirthday(false);
            return;
        }
        var popup = new BirthdayPopup(item, DisplayName(item.Person), BirthdayAvatar(item.Person, 49), () => OpenBirthday(item));
        birthdayCurrent = item;
        birthdayPopup = popup;
        // Records the show time in round-trip format, which Due parses back with RoundtripKind.
        storage.WritePreference(BirthdayKey(item), DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        attention.SetBirthday(true);
        popup.Closed += (_, _) =>
        {
            // A popup that was already replaced must not clear the newer popup's state.
            if (!ReferenceEquals(birthdayPopup, popup)) return;
            birthdayPopup = null;
            birthdayCurrent = null;
            // Posting defers the next popup until this close handling has finished.
            Dispatcher.UIThread.Post(ShowNextBirthday);
        };
        popup.ShowFrom(this);
    }

    /// <summary>
    /// Hidden when birthdays are unavailable. It lists one entry per reminder, adds a separator
    /// only when there are reminders, and always ends with the settings item.
    /// </summary>
    MenuItem BirthdayMenu()
    {
        var menu = new MenuItem
        {
            Header = "Дни рождения",
            Icon = RosterIcons.Picture("birthday-balloons"),
            IsVisible = birthdaysAvailable,
            FontFamily = Ui.Font,
            FontSize = 12,
            MinHeight = 23,
        };
        foreach (var item in birthdays)
        {
            menu.Items.Add(RosterIcons.MenuItem(DisplayName(item.Person) + " · " + item.When, "birthday-balloons",
                () => OpenBirthday(item), true));
        }
        if (birthdays.Length != 0) menu.Items.Add(new Separator());
        menu.Items.Add(DeskMenu.Item("Настроить…", null, () => ShowBirthdaySettings(), true));
        return menu;
    }

    /// <summary>
    /// Small flat hand-cursor button for a roster row. The tooltip and automation name share the
    /// same title.
    /// </summary>
    Control BirthdayBadge(BirthdayReminder reminder)
    {
        var title = "День рождения: " + DisplayName(reminder.Person);
        var button = new Button
        {
            Content = RosterIcons.Picture("birthday-balloons"),
            Width = 18,
            Height = 16,
            MinHeight = 0,
            MinWidth = 0,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        DeskChrome.ButtonSurface(button, true);
        AutomationProperties.SetName(button, title);
        ToolTip.SetTip(button, title);
        button.Click += (_, _) => OpenBirthday(reminder);
        return button;
    }

    /// <summary>
    /// Picks the avatar frame by size: 49 or smaller uses the small frame. Example: the popup's 49
    /// uses the small frame, while the details (90) and photo (246) use the large one.
    /// </summary>
    Control BirthdayAvatar(Account person, double size) =>
        Avatar(person, size, "", size <= 49 ? "birthday-avatar-45" : "birthday-avatar-90");

    void OpenBirthday(BirthdayReminder item)
    {
        // Ignores reminders that have left the current list, or that arrive with no live session.
        if (session?.IsCancellationRequested != false || !birthdays.Contains(item)) return;
        // Opening details for the person in the popup also closes that popup, which lets the queue
        // advance.
        if (birthdayCurrent?.Person.Id == item.Person.Id) birthdayPopup?.Close();
        var person = item.Person;
        OpenEventWindow("birthday-" + person.Id,
            () => new BirthdayDetails(item, DisplayName(person), BirthdayAvatar(person, 90),
                () => OpenContact(person),
                () => ShowGreeting(person),
                () => ShowContactProfile(person.Handle, this),
                () => ShowBirthdayPhoto(person)));
    }

    void ShowBirthdayPhoto(Account person)
    {
        OpenEventWindow("birthday-photo-" + person.Id,
            () =>
            {
                var window = new Window();
                var avatar = BirthdayAvatar(person, 246);
                DeskChrome.ApplyDialog(window, DisplayName(person), 270, 296,
                    Ui.Well(avatar, Ui.Brush("#fdfbff"), 0));
                return window;
            });
    }

    void ShowGreeting(Account person)
    {
        OpenEventWindow("birthday-greeting-" + person.Id,
            () =>
            {
                var greeting = "С днём рождения, " + DisplayName(person) + "!";
                var body = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        RosterIcons.Picture("birthday-cake", 32),
                        Ui.Text(greeting, 12, true, Ui.Link)
                    }
                };
                var window = new Window();
                var send = RosterIcons.DialogAction("В диалог", 82);
                send.HorizontalAlignment = HorizontalAlignment.Center;
                // The card closes first, then OpenContact receives the greeting text along with
                // the person.
                send.Click += async (_, _) =>
                {
                    window.Close();
                    await OpenContact(person, greeting);
                };
                body.Children.Add(send);
                body.Margin = new Thickness(12, 7);
                DeskChrome.ApplyDialog(window, "Открытка", 260, 148, body,
                    RosterIcons.Picture("birthday-balloons"), false);
                return window;
            });
    }

    async Task ShowBirthdaySettings(Window? owner = null)
    {
        // Needs a live session and local store. The forced refresh below makes ownBirthday and the
        // options current before the dialog opens.
        if (!birthdaysAvailable || api is not { } service || session is not { } active || storage is not { } store) return;
        await RefreshBirthdays(active.Token, true);
        // Stops if the session ended or the owner window was hidden while the refresh ran.
        if (active.IsCancellationRequested || owner is { IsVisible: false }) return;
        OpenEventWindow("birthday-settings",
            () => new BirthdaySettings(ownBirthday, Options, async (date, settings) =>
            {
                // The server is called only when the date actually changed.
                if (date != ownBirthday)
                    await service.SaveBirthday(date, active.Token);
                // Throws after a cancelled session so local state is not updated after sign-out.
                active.Token.ThrowIfCancellationRequested();
                ownBirthday = date;
                // Copies the options, replacing only the birthday fields, and saves them before
                // they take effect in memory.
                var next = Options with
                {
                    BirthdayAlerts = settings.BirthdayAlerts,
                    BirthdayDays = settings.BirthdayDays,
                    BirthdayRepeat = settings.BirthdayRepeat,
                    BirthdayHours = settings.BirthdayHours,
                    BirthdayEachLogin = settings.BirthdayEachLogin
                };
                store.SaveOptions(next);
                Options = next;
                // Turning alerts off clears the queue and closes any popup at once, instead of
                // waiting for the refresh.
                if (!Options.BirthdayAlerts)
                {
                    birthdayQueue.Clear();
                    birthdayPopup?.Close();
                }
                await RefreshBirthdays(active.Token, true);
            }), owner);
    }

    /// <summary>
    /// birthdayLogin goes back to true so the next sign-in's first pass honours EachLogin. The
    /// default day and check time make the next refresh count as a new day and skip the throttle.
    /// </summary>
    void ResetBirthdays()
    {
        birthdaysAvailable = false;
        birthdayRead?.Cancel();
        birthdayRead = null;
        birthdayQueue.Clear();
        birthdayPopup?.Close();
        birthdayCurrent = null;
        birthdayNextCheck = default;
        birthdayDay = default;
        birthdayLogin = true;
        birthdays = [];
        ownBirthday = null;
    }

    public bool CallsAvailable { get; private set; }
    CallSession? callWindow;
    Conversation? callConversation;
    /// <summary>
    /// Id of the call whose window ended, or that was abandoned on disconnect. SyncCall will not
    /// reopen a window for it.
    /// </summary>
    string? dismissedCallId;
    bool readingCall;
    /// <summary>
    /// Set when a sync is requested during a read or during PlaceCall. The running loop then reads
    /// once more.
    /// </summary>
    bool readCallAgain;
    bool placingCall;

    public async Task PlaceCall(Conversation conversation, bool video)
    {
        if (!CallsAvailable || placingCall || api is not { } service || network is not { } active) return;
        // Only one call window exists at a time. A second request brings the app forward instead.
        if (callWindow is not null)
        {
            await OpenFromTray();
            return;
        }
        var token = active.Token;
        placingCall = true;
        try
        {
            var response = await service.StartCall(conversation.Id, video, token);
            if (!token.IsCancellationRequested) await ShowCall(service, response, conversation, token);
        }
        catch (ApiError error) when (error.Message == "call_busy")
        {
            // A busy answer plays the busy sound when message sounds are on, and is reported like
            // any other error.
            if (Options.MessageSounds) audio.Play(DesktopSound.Busy);
            Report(error);
        }
        catch (Exception error) when (CallFailure(error))
        {
            if (!token.IsCancellationRequested) Report(error);
        }
        finally
        {
            placingCall = false;
            // While placingCall was set, SyncCall only marked readCallAgain and returned with no
            // loop running, so a sync here picks up any state it missed.
            if (!token.IsCancellationRequested) _ = SyncCall();
        }
    }

    async Task SyncCall()
    {
        if (!CallsAvailable || api is not { } service || network is not { } active) return;
        // Coalesces requests. The running loop sees readCallAgain and reads again, so overlapping
        // calls cause no parallel reads.
        if (readingCall || placingCall)
        {
            readCallAgain = true;
            return;
        }
        var token = active.Token;
        readingCall = true;
        try
        {
            do
            {
                readCallAgain = false;
                var current = await service.ReadCall(token);
                if (token.IsCancellationRequested) return;
                var call = current.Call;
                // No current call finishes any open window, and the same call id updates it.
                // Another call opens a window only when none is open and it was not dismissed;
                // otherwise it is ignored.
                if (call is null) callWindow?.Finish();
                else if (callWindow?.CallId == call.Id) callWindow.Update(call);
                else if (callWindow is null && call.Id != dismissedCallId)
                {
                    var conversation = await service.Chat(call.Conversation, token);
                    if (!token.IsCancellationRequested) await ShowCall(service, call, conversation, token);
                }
            } while (readCallAgain && !token.IsCancellationRequested);
        }
        catch (Exception error) when (CallFailure(error))
        {
            // Only Unauthorized failures are reported. Other failures are left for the next sync.
            if (!token.IsCancellationRequested && error is ApiError { Status: System.Net.HttpStatusCode.Unauthorized })
                Report(error);
        }
        finally
        {
            readingCall = false;
        }
    }

    async Task ShowCall(TormebexApi service, CallState state, Conversation conversation, CancellationToken token)
    {
        // Needs a signed-in user, a direct or group conversation, and no existing call window.
        if (me is not { } self || conversation.DirectPeer is null && conversation.Group is null || callWindow is not null) return;
        // An incoming call in a muted conversation is ended without showing anything.
        if (state.Incoming && storage?.IsMuted(conversation.Id) == true)
        {
            await service.EndCall(state.Id, token, false);
            return;
        }
        var peer = conversation.DirectPeer;
        // Direct calls use the peer and the current user. Group calls fetch members, so callWindow
        // is checked again after that await.
        var members = peer is null ? await service.CallMembers(conversation.Id, token) : [peer, self];
        if (token.IsCancellationRequested || callWindow is not null) return;
        var view = new CallSession(state, service, token, self, members, DisplayName,
            person => Avatar(person, 38), storage, PlayCallSound,
            speaking => attention.SetCall(true, speaking));
        callWindow = view;
        callConversation = conversation;
        // Ignores an Ended event from a replaced window, and records the call id so SyncCall will
        // not reopen it.
        view.Ended += () =>
        {
            if (!ReferenceEquals(callWindow, view)) return;
            dismissedCallId = view.CallId;
            chat?.SetCall(null, state.Conversation);
            callWindow = null;
            callConversation = null;
            callTimer.Stop();
            attention.SetCall(false, false);
        };
        attention.SetCall(true, false);
        OpenConversation(conversation, !state.Incoming);
        view.Start();
        // Flashes the taskbar only for incoming calls when the option is on and a chat window
        // exists.
        if (state.Incoming && Options.FlashTaskbar && chat is { } incoming) attention.Flash(incoming);
        callTimer.Start();
    }

    /// <summary>
    /// True only when sounds are enabled and playback reports success.
    /// </summary>
    bool PlayCallSound(DesktopSound sound) => Options.MessageSounds && audio.Play(sound);

    void ResetCalls()
    {
        CallsAvailable = false;
        UpdateRosterActions();
        callTimer.Stop();
        // Clears dismissedCallId, so callers that need it must set it again afterwards.
        callWindow?.Close(false);
        callWindow = null;
        callConversation = null;
        dismissedCallId = null;
        attention.SetCall(false, false);
    }

    /// <summary>
    /// The exception kinds that call and network code catch and treat as ordinary failures.
    /// </summary>
    internal static bool CallFailure(Exception error) => error is ApiError or HttpRequestException or IOException or
        System.Text.Json.JsonException or OperationCanceledException;

    internal bool NetworkEnabled => network is { IsCancellationRequested: false };

    /// <summary>
    /// Needs a session and a different mode. Invisible is also allowed only when desktop presence
    /// is available; otherwise selecting it does nothing.
    /// </summary>
    bool CanSelect(ConnectionMode mode) => session is not null && mode != requestedMode &&
        (mode != ConnectionMode.Invisible || desktopPresenceAvailable);

    void SelectConnection(ConnectionMode mode)
    {
        if (!CanSelect(mode) || api is not { } service) return;
        requestedMode = mode;
        if (mode == ConnectionMode.Disconnected)
        {
            // Read before teardown, because ResetCalls clears both callWindow and dismissedCallId.
            var abandoned = callWindow?.CallId;
            StopNetwork();
            desktopPresenceAvailable = appliedInvisible = false;
            BuzzAvailable = FormatAvailable = false;
            callWindow?.Finish();
            ResetCalls();
            // Restored after ResetCalls so a later sync will not reopen the abandoned call.
            dismissedCallId = abandoned;
            // Tells the server in the background, limited by EndDisconnectedCall's two-second
            // timeout.
            if (abandoned is not null) _ = EndDisconnectedCall(service, abandoned);
            ResetBirthdays();
            foreach (var eventWindow in eventWindows.Values.ToArray()) eventWindow.Close();
            attention.Reset();
            notice?.Close();
            pendingAlerts.Clear();
            rosterDirty = true;
            presence.Clear();
            PaintRoster();
            chat?.UpdatePresence();
            if (status is not null) status.Text = "";
            UpdateConnection(BrandIcon.Offline);
        }
        else
        {
            service.SetInvisible(mode == ConnectionMode.Invisible);
            // Starts the network if it is stopped; otherwise only the shown status changes.
            if (network is null) StartNetwork();
            else PaintConnection();
        }
        if (filter is not null) filter.IsEnabled = NetworkEnabled;
        chat?.UpdateNetworkState();
        UpdateRosterActions();
    }

    void StartNetwork()
    {
        if (network is not null || session is null || api is not { } service) return;
        // Linked to the session so signing out also cancels every network task.
        network = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        var token = network.Token;
        service.ResumeTransport();
        // Drops cached avatar loads that finished with no image, so they are tried again while
        // online.
        foreach (var cached in avatars.ToArray())
            if (cached.Value.IsCompletedSuccessfully && cached.Value.Result is null)
                avatars.Remove(cached.Key);
        UpdateConnection(BrandIcon.Sync);
        refreshTimer.Start();
        updateTimer.Start();
        CheckDesktopUpdate(false);
        LoadList(next: false, quiet: true);
        UpdateInbox(token);
        Watch(service, token);
        if (me is not null) LoadOwnStatus(service, me, token);
    }

    void StopNetwork()
    {
        var old = network;
        // Cleared before cancelling, so NetworkEnabled is already false when cancellation
        // callbacks run.
        network = null;
        ++request;
        refreshTimer.Stop();
        eventTimer.Stop();
        updateTimer.Stop();
        old?.Cancel();
        old?.Dispose();
        api?.PauseTransport();
    }

    async Task EndDisconnectedCall(TormebexApi service, string id)
    {
        // Linked to the window lifetime and capped at two seconds. Failures, including disposal,
        // are ignored.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try { await service.EndCall(id, timeout.Token, disconnecting: true); }
        catch (Exception error) when (CallFailure(error) || error is ObjectDisposedException) { }
    }

    void UpdateConnection(BrandIcon state)
    {
        connectionState = state;
        PaintConnection();
    }

    void PaintConnection()
    {
        // Cases are checked in order. Example: Online with presence available, appliedInvisible
        // false and Invisible requested shows "Переключение…" before any status text.
        var text = requestedMode == ConnectionMode.Disconnected ? "Отключён" : connectionState switch
        {
            BrandIcon.Online when desktopPresenceAvailable && appliedInvisible != (requestedMode == ConnectionMode.Invisible) => "Переключение…",
            BrandIcon.Online when appliedInvisible => "Невидим",
            BrandIcon.Online when ownStatus.Length > 0 => ownStatus,
            BrandIcon.Online => "Онлайн",
            BrandIcon.Offline => "Нет связи",
            BrandIcon.Sync => "Подключение…",
            _ => "Нет статуса"
        };
        // Shows the invisible icon while invisible, or the status menu's icon for the own status.
        // Otherwise it falls back to the connection state's icon.
        var statusIcon = connectionState == BrandIcon.Online && appliedInvisible &&
            requestedMode != ConnectionMode.Disconnected ? RosterIcons.Get("status-invisible") :
            connectionState == BrandIcon.Online && ownStatus.Length > 0 &&
            StatusMenu.Find(ownStatus) is { } choice ? StatusMenu.Icon(choice) : null;
        if (connection is not null) connection.Text = text;
        if (connectionIcon is not null) connectionIcon.Source = statusIcon ?? LostikIcons.Get(connectionState);
        attention.SetStatus(connectionState, statusIcon, text);
        RefreshTrayStatusMenu();
    }
}
