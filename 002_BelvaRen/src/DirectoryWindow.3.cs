/*
 * Keeps the contact-list state and turns it into the roster on screen, manages the user's own
 * status text, and sets up the window's timers and shutdown. PaintContactGroups builds a list of
 * folder headers and entries from friends, temporary, recent, rosterPreferences and
 * collapsedFolders. When the row keys match what is already shown, it rewrites those rows in
 * place; otherwise it rebuilds the list and reselects the previous row. Status changes go through
 * CanChooseStatus and ChooseStatus. The writingStatus flag and the statusRevision counter stop
 * overlapping saves, and stop profile loads that are out of date from overwriting newer text. The
 * constructor connects the tray menu, theme, login view and timer handlers, and Closing cancels
 * lifetime before disposing attention and audio.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LostikPreview;

namespace BelvaRen;

internal sealed partial class DirectoryWindow : Window
{
    private BirthdayReminder[] birthdays = [];
    private readonly Queue<BirthdayReminder> birthdayQueue = [];
    private bool birthdayLogin = true;
    /// <summary>
    /// Each tick calls SyncCall; the handler is attached in the constructor.
    /// </summary>
    private readonly DispatcherTimer callTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// ResetOwnStatus puts this back to Disconnected, and free-text status choices are only allowed
    /// while it is Teased.
    /// </summary>
    private BrandIcon connectionState = BrandIcon.Disconnected;
    private Dictionary<string, ContactAlerts> contactAlerts = new(StringComparer.Ordinal);
    private RosterPreferences rosterPreferences = DefaultRoster();
    /// <summary>
    /// Holds the ids of folder headers that are currently collapsed, including RecentKey;
    /// ToggleContactGroup adds or removes an id and PaintContactGroups reads it.
    /// </summary>
    private readonly HashSet<string> collapsedFolders = new(StringComparer.Ordinal);
    private string ownStatus = "";
    /// <summary>
    /// Cancelled first in the Closing handler, before the session ends and the audio objects are
    /// disposed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// The tick handler stops this timer before calling Refresh, so it fires once per start rather
    /// than repeatedly.
    /// </summary>
    private readonly DispatcherTimer eventTimer = new() { Interval = TimeSpan.FromMilliseconds(220) };
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly Dictionary<string, Window> eventWindows = new(StringComparer.Ordinal);
    private List<Entry> friends = [], temporary = [];
    private List<Conversation> recent = [];
    private Dictionary<string, string> aliases = new(StringComparer.Ordinal);
    private readonly HashSet<string> pendingAlerts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> lastAlert = new(StringComparer.Ordinal);
    private readonly MessageAudio audio = new();
    private DesktopOptions options = new(true, true, true, true, true, true, true, true, false, false, true, true, true, true, true, true, true, 3, false, 6, false);
    public bool BuzzAvailable { get; private set; }
    public bool FormatAvailable { get; private set; }
    public DesktopOptions Options
    {
        get => options;
        // Every assignment is also passed to attention, and it sets the speaker toggle to the
        // inverse of MessageSounds, so the toggle is checked when message sounds are off.
        private set
        {
            options = value;
            attention.ApplyOptions(value);
            if (speaker is not null)
                speaker.IsChecked = !value.MessageSounds;
        }
    }
    private string cursor = "", search = "";
    private Dictionary<string, ProfilePresence> presence = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> moods = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<Bitmap?>> avatars = new(StringComparer.Ordinal);
    private readonly HashSet<(CancellationToken, string)> openProfiles = [];

    /// <summary>
    /// Builds a disabled menu row whose template shows the label centred between two one-pixel
    /// rules; Header keeps the plain text while the template draws the row, and being disabled
    /// keeps it from being chosen.
    /// </summary>
    private static MenuItem RosterMenuHeading(string text)
    {
        Border Rule() => new() { Height = 1, Background = Ui.Edge, VerticalAlignment = VerticalAlignment.Center };
        Control line = Ui.PixelText(text, 10, false, Ui.Link);
        line.Margin = new Thickness(5, 0);
        Grid row = new() { ColumnDefinitions = new("*,Auto,*"), Margin = new Thickness(4, 0) };
        Ui.Add(row, Rule(), 0, 0);
        Ui.Add(row, line, 0, 1);
        Ui.Add(row, Rule(), 0, 2);
        return new()
        {
            Header = text,
            IsEnabled = false,
            Height = 18,
            Template = new Avalonia.Controls.Templates.FuncControlTemplate<MenuItem>((_, _) => row),
        };
    }

    /// <summary>
    /// Returns null when there are no custom folders, so there is no move submenu. The built-in
    /// friends folder is listed first, and the friend's current folder falls back to FriendsKey
    /// when Membership has no entry. The current folder's item is the only one checked.
    /// </summary>
    private MenuItem? ContactGroupMenu(Account friend)
    {
        if (rosterPreferences.Folders.Length == 0)
            return null;
        string current = rosterPreferences.Membership.GetValueOrDefault(friend.Id, FriendsKey);
        MenuItem menu = new()
        {
            Header = "Переместить в группу",
            FontFamily = Ui.Font,
            FontSize = 12,
        };
        foreach (ContactFolder folder in new[] { new ContactFolder(FriendsKey, "Друзья") }.Concat(rosterPreferences.Folders))
        {
            MenuItem item = DeskMenu.Item(folder.Name, null, () => MoveToGroup(friend, folder.Id), folder.Id != current);
            item.ToggleType = MenuItemToggleType.CheckBox;
            item.IsChecked = folder.Id == current;
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>
    /// Copies Membership rather than editing the stored dictionary. The default folder is stored as
    /// no entry at all, and Grouped is forced on so the moved contact shows up under its new
    /// folder.
    /// </summary>
    private void MoveToGroup(Account friend, string folder)
    {
        Dictionary<string, string> membership = new(rosterPreferences.Membership, StringComparer.Ordinal);
        if (folder == FriendsKey)
            membership.Remove(friend.Id);
        else
            membership[friend.Id] = folder;
        SaveRosterPreferences(rosterPreferences with { Membership = membership, Grouped = true }, false);
    }

    /// <summary>
    /// Gives 0 for a peer that is visible and online, 1 for visible and offline, and 2 for
    /// everything else. This includes entries with neither a person nor a direct peer, and peers
    /// with no presence record.
    /// </summary>
    private int PresenceOrder(Entry entry)
    {
        Account? peer = entry.Person ?? entry.Conversation?.DirectPeer;
        if (peer is null)
            return 2;
        ProfilePresence? contact = presence.GetValueOrDefault(peer.Id);
        return contact is { Visible: true, Online: true } ? 0 : contact is { Visible: true, Online: false } ? 1 : 2;
    }

    /// <summary>
    /// With OnlineOnly set, only rank 0 entries stay. Status sorting orders by PresenceOrder and
    /// then by name; Handle sorting uses the person's handle, or the entry name when there is no
    /// person.
    /// </summary>
    private IEnumerable<Entry> OrderedRoster(IEnumerable<Entry> entries)
    {
        if (rosterPreferences.OnlineOnly)
            entries = entries.Where(entry => PresenceOrder(entry) == 0);
        return rosterPreferences.Sort switch
        {
            RosterSort.Status => entries.OrderBy(PresenceOrder).ThenBy(entry => entry.Name, Names),
            RosterSort.Handle => entries.OrderBy(entry => entry.Person?.Handle ?? entry.Name, Names),
            _ => entries.OrderBy(entry => entry.Name, Names),
        };
    }

    /// <summary>
    /// Ignores a header that has left the list, for example a click that lands after a repaint. The
    /// header is selected first. HashSet.Add returns false for an id that is already collapsed, and
    /// that id is then removed, which flips the state.
    /// </summary>
    private void ToggleContactGroup(ContactGroupHeader header)
    {
        if (list?.Items.Contains(header) != true || header.Tag is not FolderHeader folder)
            return;
        list.SelectedItem = header;
        if (!collapsedFolders.Add(folder.Id))
            collapsedFolders.Remove(folder.Id);
        PaintContactGroups();
    }

    private async Task OpenContacts()
    {
        // “All contacts” doubles as the route out of public search.
        if (view != View.Contacts)
        {
            filter!.Text = "";
            await ChangeView(View.Contacts);
        }
        // Scrolls to the first row both after switching and when the contacts view was already
        // open.
        if (view == View.Contacts && list is { ItemCount: > 0 })
            list.ScrollIntoView(list.Items[0]!);
    }

    private async Task OpenRecentChats()
    {
        if (view != View.Contacts)
            await OpenContacts();
        // The null-conditional check returns when session is null as well as when it is cancelled,
        // and also when the view switch did not happen.
        if (view != View.Contacts || session?.IsCancellationRequested != false || list is not { } roster)
            return;
        // Expands the recent group and repaints so its rows exist before the deferred scroll looks
        // for the header.
        collapsedFolders.Remove(RecentKey);
        PaintContactGroups();
        // The user may leave the contact list or collapse the group before this
        // continuation runs. Reveal only a still-open row.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Comparing the captured roster by reference skips the scroll when the list control
            // has been replaced in the meantime.
            if (view != View.Contacts || !ReferenceEquals(list, roster) || collapsedFolders.Contains(RecentKey))
                return;
            ContactGroupHeader? header = roster.Items.OfType<ContactGroupHeader>()
                .FirstOrDefault(row => row.Tag is FolderHeader group && group.Id == RecentKey);
            if (header is not null)
                roster.ScrollIntoView(header);
        }, DispatcherPriority.Loaded);
    }

    private void PaintContactGroups()
    {
        if (list is null || view != View.Contacts)
            return;
        List<object> next = [];
        if (rosterPreferences.Grouped)
        {
            HashSet<string> ids = rosterPreferences.Folders.Select(folder => folder.Id).ToHashSet(StringComparer.Ordinal);
            // A membership entry that names a folder no longer in Folders falls back to
            // FriendsKey. For example, if "a" maps to "work" but only "home" exists, "a" is listed
            // under friends.
            var grouped = friends.ToLookup(friend => rosterPreferences.Membership.GetValueOrDefault(friend.Key) is { } id && ids.Contains(id) ? id : FriendsKey);
            AddFolder(next, FriendsKey, "Друзья", grouped[FriendsKey].ToArray());
            foreach (ContactFolder folder in rosterPreferences.Folders)
                AddFolder(next, folder.Id, folder.Name, grouped[folder.Id].ToArray());
            // The temporary folder appears only when it has entries, unlike the friends and custom
            // folders, which are always passed to AddFolder.
            if (temporary.Count > 0)
                AddFolder(next, TemporaryKey, "Временные", [.. temporary]);
        }
        else
        {
            // Without grouping, friends and temporary contacts are merged into one list ordered by
            // OrderedRoster, and there are no folder headers except the recent one.
            next.AddRange(OrderedRoster(friends.Concat(temporary)));
        }
        // The recent header is always added with the full recent count, even when it is collapsed
        // and its rows are left out.
        next.Add(new FolderHeader(RecentKey, "Недавние диалоги", recent.Count));
        if (!collapsedFolders.Contains(RecentKey))
            next.AddRange(recent.Select(RecentEntry));
        // The ordinary 8-second refresh and online-list updates can prove that the
        // contacts themselves are unchanged. In that case update the existing rows'
        // presence content instead of discarding and recreating the whole directory;
        // this keeps the keyboard-selected contact from flashing back while its
        // avatar, handle, and moods render.
        if (list.Items.Count == next.Count && list.Items.OfType<ListBoxItem>().Select(item => RowKey(item.Tag)).SequenceEqual(next.Select(RowKey)))
        {
            // The selection is preserved by keeping the same ListBoxItem in place.
            for (int i = 0; i < next.Count; i++)
            {
                // Every item is a ListBoxItem here, because the key comparison ran over
                // OfType<ListBoxItem> and had to produce exactly next.Count keys. A key marked as
                // a folder also means the data at that index is a FolderHeader.
                ListBoxItem item = (ListBoxItem)list.Items[i]!;
                item.Tag = next[i];
                if (item is ContactGroupHeader header)
                    UpdateFolderHeader(header, (FolderHeader)next[i]);
                else
                    item.Content = MakeRow((Entry)next[i]);
            }
            UpdateRosterActions();
            return;
        }
        // The selected key and keyboard focus are captured before Clear, because clearing the
        // items drops both. Afterwards the row with the same key is reselected and refocused.
        var selected = RowKey(((list.SelectedItem as ListBoxItem)?.Tag));
        bool focused = list.IsKeyboardFocusWithin;
        list.Items.Clear();
        foreach (object data in next)
        {
            ListBoxItem item;
            if (data is FolderHeader folder)
            {
                // The header is given ToggleContactGroup as its callback, so clicks come back
                // through the membership check above.
                ContactGroupHeader row = new(ToggleContactGroup) { Tag = folder };
                UpdateFolderHeader(row, folder);
                item = row;
            }
            else
            {
                item = ContactRow((Entry)data);
            }
            list.Items.Add(item);
            // Tuple equality compares both the folder flag and the key, so a folder and an entry
            // that share a key string do not match.
            if (RowKey(data) == selected)
                list.SelectedItem = item;
        }
        if (focused && list.SelectedItem is ListBoxItem focusedItem)
            focusedItem.Focus();
        UpdateRosterActions();
    }

    private void UpdateFolderHeader(ContactGroupHeader header, FolderHeader folder)
    {
        bool expanded = !collapsedFolders.Contains(folder.Id);
        // Collapsed equal to expanded means the header disagrees with collapsedFolders, so
        // SetCollapsed is only called when the state actually changes.
        if (header.Collapsed == expanded)
            header.SetCollapsed(!expanded);
        header.SetCounts(folder.Name, folder.Total, folder.Online);
    }

    /// <summary>
    /// Recent rows are prefixed with "recent:" so that a contact listed both in the roster and
    /// among recent dialogs gets two different keys. The Folder flag keeps folder ids apart from
    /// entry keys.
    /// </summary>
    private static (bool Folder, string Key)? RowKey(object? data) => data switch
    {
        FolderHeader folder => (true, folder.Id),
        Entry entry => (false, entry.Recent ? "recent:" + entry.Key : entry.Key),
        _ => null,
    };

    /// <summary>
    /// Only the three connection icons map to a mode; preset texts and the editor choice return
    /// null.
    /// </summary>
    private static ConnectionMode? StatusMode(StatusChoice choice) => choice.Icon switch
    {
        "offline" => ConnectionMode.Disconnected,
        "invisible" => ConnectionMode.Invisible,
        "online" => ConnectionMode.Online,
        _ => null,
    };

    /// <summary>
    /// Nothing can be chosen while a status write is running. Connection modes follow CanSelect.
    /// Text statuses also need the network enabled, Online requested, the Teased state, and either
    /// a preset value or the editor choice.
    /// </summary>
    private bool CanChooseStatus(StatusChoice choice)
    {
        if (writingStatus)
            return false;
        if (StatusMode(choice) is { } mode && CanSelect(mode))
            return true;
        return NetworkEnabled
            && requestedMode == ConnectionMode.Online
            && connectionState == BrandIcon.Teased
            && (choice.Value is not null || StatusMenu.IsEditor(choice));
    }

    private void RefreshTrayStatusMenu() => trayStatusMenu?.Update(session?.IsCancellationRequested == false, CanChooseStatus);

    private void SelectTrayStatus(StatusChoice choice)
    {
        if (!CanChooseStatus(choice))
            return;
        // The desk must be visible before its modal status editor opens; a hidden
        // owner would make the prompt the only visible surface and could leave the
        // tray menu's callback waiting behind the menu instead of the dialog.
        if (StatusMenu.IsEditor(choice))
            RevealDirectory();
        _ = ChooseStatus(choice);
    }

    /// <summary>
    /// The result is dropped if the token was cancelled, api has changed, or statusRevision has
    /// moved on. For example, if a save starts while this load is waiting, the save raises the
    /// revision from n to n+1, and the older profile text is then not applied.
    /// </summary>
    private async Task LoadOwnStatus(TormebexApi service, Account account, CancellationToken token)
    {
        int revision = statusRevision;
        try
        {
            ProfileDetails details = await service.Profile(account.Handle, token);
            if (!token.IsCancellationRequested && api == service && revision == statusRevision)
            {
                ownStatus = details.Status ?? "";
                PaintConnection();
            }
        }
        catch (Exception error) when (error is ApiError or HttpRequestException or IOException or OperationCanceledException
            or JsonException)
        {
            // A missing profile panel must not make the client unusable.
        }
    }

    private async Task ChooseStatus(StatusChoice choice)
    {
        // The check is repeated because the tray calls this without awaiting it, and the state may
        // have changed after the menu was drawn.
        if (!CanChooseStatus(choice))
            return;
        if (StatusMode(choice) is { } mode && CanSelect(mode))
        {
            SelectConnection(mode);
            return;
        }
        if (api is not { } service || network is not { } target)
            return;
        CancellationToken token = target.Token;
        // The flag and the menu refresh make CanChooseStatus turn down further choices until the
        // finally block runs.
        writingStatus = true;
        RefreshTrayStatusMenu();
        try
        {
            string value;
            if (StatusMenu.IsEditor(choice))
            {
                TextBox text = new() { Text = ownStatus, MaxLength = 120, AcceptsReturn = false, MinWidth = 230 };
                Window editor = ChatPane.Prompt("Редактировать статус", text, "Сохранить");
                editor.Opened += (_, _) => { text.Focus(); text.SelectAll(); };
                if (!await editor.ShowDialog<bool>(this) || token.IsCancellationRequested)
                    return;
                value = text.Text?.Trim() ?? "";
            }
            else
            {
                value = choice.Value!;
            }
            // Checked again after the dialog, which can stay open while the connection drops or
            // leaves the Teased state.
            if (token.IsCancellationRequested || connectionState != BrandIcon.Teased)
                return;
            // The revision is raised before the request so that a LoadOwnStatus already in flight
            // discards its older text.
            statusRevision++;
            ProfileDetails details = await service.SaveProfileStatus(value, token);
            if (!token.IsCancellationRequested && api == service)
            {
                // The status returned by the server is used when present; otherwise the submitted
                // value is shown.
                ownStatus = details.Status ?? value;
                PaintConnection();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            if (!token.IsCancellationRequested && api == service)
                Report(error);
        }
        finally
        {
            // The flag is cleared and the menu refreshed only while api is still the service this
            // save used.
            if (api == service)
            {
                writingStatus = false;
                RefreshTrayStatusMenu();
            }
        }
    }

    /// <summary>
    /// Raising statusRevision makes any LoadOwnStatus still in flight discard its result after the
    /// reset.
    /// </summary>
    private void ResetOwnStatus()
    {
        connectionState = BrandIcon.Disconnected;
        ownStatus = "";
        writingStatus = false;
        statusRevision++;
        RefreshTrayStatusMenu();
    }

    /// <summary>
    /// The tray status menu is created only when showTray is set. Without a sound callback,
    /// messages play through this window's own audio object. stateDir is made absolute before the
    /// theme store is built from it, and the saved theme is applied before Ui.Apply styles the
    /// window.
    /// </summary>
    public DirectoryWindow(string origin, string? stateDir = null, Action<bool>? playMessageSound = null,
        bool showTray = false)
    {
        attention = new(showTray, OpenFromTray);
        if (showTray)
        {
            trayStatusMenu = new(RevealDirectory, () => _ = OpenTrayInbox(), Close, SelectTrayStatus);
            attention.SetMenu(trayStatusMenu.Menu);
            RefreshTrayStatusMenu();
        }
        this.playMessageSound = playMessageSound ?? (incoming => audio.Play(incoming));
        defaultOrigin = origin;
        this.stateDir = stateDir is null ? null : Path.GetFullPath(stateDir);
        theme = new(this.stateDir);
        ThemeTone.Apply(theme.Load());
        Ui.Apply(this, "BelvaRen", 282, 500);
        Background = Brushes.Transparent;
        CanResize = false;
        ShowLogin(origin, true, "");
        // Only the tick handlers are attached here; this constructor does not start any of the
        // timers.
        refreshTimer.Tick += async (_, _) => await Refresh();
        updateTimer.Tick += (_, _) => CheckDesktopUpdate(false);
        eventTimer.Tick += async (_, _) =>
        {
            // A delivery may arrive in a burst of notifications and RPC assembly
            // chunks. Keep one trailing-edge switchboard refresh rather than one
            // directory request (and reshuffle) per event.
            eventTimer.Stop();
            await Refresh();
        };
        callTimer.Tick += (_, _) => SyncCall();
        Closing += (_, _) =>
        {
            lifetime.Cancel();
            EndSession();
            // A normal desktop app can choose exit-on-last-window, which disposes the audio
            // engine during Avalonia's close callbacks. Do it explicitly as well as
            // through Dispose ordering so a final call notification cannot reopen
            // its output after this cancellation path.
            attention.Dispose();
            // Disposing audio here as well means a last call notification cannot reopen its output
            // after the session has ended.
            audio.Dispose();
        };
    }
}
