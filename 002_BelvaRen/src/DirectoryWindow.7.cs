/*
 * Holds the directory window's roster helpers and its sign-in form. The roster side defines folder
 * headers, entries and saved preferences, and builds the flat list that mixes headers with the
 * contacts they hold. LoginForm starts when it is attached to the visual tree: a saved session is
 * restored through Restore, or the user signs in with Submit, which asks for a code in a second
 * pass when the server sends a challenge. Both paths end in Complete, which gives the API client,
 * account and local store to the window and clears attempting, so the later dispose in finally or
 * Detached leaves the window's client alone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using System.Net;
using System.Text.Json;

namespace BelvaRen;

sealed partial class DirectoryWindow : Window
{
    private sealed partial record FolderHeader
    {
        /// <summary>
        /// The backing fields start from the Total and Online constructor values; the init
        /// accessors below can overwrite them.
        /// </summary>
        private int bbt = Total;
        private int? bbu = Online;
        /// <summary>
        /// Leaves Online null, the same value AddFolder passes for the temporary folder.
        /// </summary>
        public FolderHeader(string id, string name, int total) : this(id, name, total, null) { }
        public int Total { get => bbt; init => bbt = value; }
        public int? Online { get => bbu; init => bbu = value; }
    }

    private sealed record RosterPreferences(
        bool Photos,
        bool OnlineOnly,
        bool Grouped,
        RosterSort Sort,
        ContactFolder[] Folders,
        Dictionary<string, string> Membership);

    private sealed record Entry(
        string Name,
        string Detail,
        string? Preview,
        long Unread,
        Conversation? Conversation,
        Account? Person = null,
        bool Recent = false)
    {
        /// <summary>
        /// Uses the conversation id when there is a conversation and the person id otherwise, so
        /// any entry must carry at least one of them.
        /// </summary>
        public string Key => Conversation?.Id ?? Person!.Id;
    }

    /// <summary>
    /// Prefers the entry's own person and falls back to the conversation's direct peer; the result
    /// is null when neither is present.
    /// </summary>
    static string? PersonHandle(Entry entry) =>
        (entry.Person ?? entry.Conversation?.DirectPeer)?.Handle;

    static void HideEmptyText(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // The sender is checked for this exact property, so other property changes on the same
        // block leave its visibility alone.
        if (args.Property == TextBlock.TextProperty && sender is TextBlock text)
            text.IsVisible = !string.IsNullOrEmpty(text.Text);
    }

    MenuItem SortChoice(string title, RosterSort sort)
    {
        // Choosing the item saves a copy of the current preferences with only Sort replaced.
        MenuItem item = DeskMenu.Item(title, null,
            () => SaveRosterPreferences(rosterPreferences with { Sort = sort }, true), true);
        item.ToggleType = MenuItemToggleType.Radio;
        // Sharing the group name makes the sort choices act as one radio set, so checking one
        // clears the others.
        item.GroupName = "roster-order";
        item.IsChecked = rosterPreferences.Sort == sort;
        return item;
    }

    void SetOnlineOnly(bool value) =>
        SaveRosterPreferences(rosterPreferences with { OnlineOnly = value }, true);

    void SetGrouped(bool value) =>
        SaveRosterPreferences(rosterPreferences with { Grouped = value }, true);

    void ForgetRosterMenu(ContextMenu menu)
    {
        // The field is cleared only when it still points at this menu, so an older menu that
        // closes late cannot drop a newer one.
        if (rosterMenu == menu)
            rosterMenu = null;
    }

    static EventHandler FocusWhenOpened(TextBox name) => (_, _) => name.Focus();

    static bool SameFolderName(ContactFolder folder, string title) =>
        Names.Equals(folder.Name, title);

    void AddFolder(List<object> next, string key, string name, IReadOnlyCollection<Entry> entries)
    {
        // The temporary folder gets null instead of a count. Any other folder counts entries whose
        // PresenceOrder is 0; five entries with two at 0 give a header of Total 5 and Online 2.
        int? online = key == TemporaryKey ? null : entries.Count(entry => PresenceOrder(entry) == 0);
        next.Add(new FolderHeader(key, name, entries.Count, online));
        // The header is always added, but its entries are left out while the folder is collapsed,
        // so the counts still show.
        if (!collapsedFolders.Contains(key))
            next.AddRange(OrderedRoster(entries));
    }

    /// <summary>
    /// The preview is filled only when list previews are enabled. The entry has no person and is
    /// marked Recent.
    /// </summary>
    Entry RecentEntry(Conversation chat) =>
        new(DisplayName(chat), chat.Detail, Options.ListPreviews ? chat.LastMessage : null,
            chat.Unread, chat, null, true);

    /// <summary>
    /// Falls back to FriendsKey when the entry has no stored folder or the stored folder id is not
    /// in ids, which sends entries of a removed folder back to Friends.
    /// </summary>
    string FolderOf(Entry entry, HashSet<string> ids) =>
        rosterPreferences.Membership.TryGetValue(entry.Key, out string? folder) && ids.Contains(folder)
            ? folder
            : FriendsKey;

    private sealed partial class LoginForm
    {
        public DirectoryWindow window = null!;
        public TextBlock hint = null!;
        public TormebexApi? attempting;
        public SavedSignIn? disk;
        public bool keepSession;
        public SessionCookies? previous;
        public Button retry = null!;
        public Button enter = null!;
        public CheckBox remember = null!;
        public string address = "";
        public string? challenge;
        public TextBox handle = null!;
        public TextBox password = null!;
        public TextBox code = null!;
        public Button verify = null!;
        public Button reset = null!;
        public Grid passwordRow = null!;
        public Button cancel = null!;
        public Grid codeRow = null!;

        internal void CloseClicked(object? sender, RoutedEventArgs args) => window.Close();

        internal void ShowHint(string value)
        {
            hint.Text = value;
            hint.IsVisible = value.Length > 0;
        }

        internal void Complete(Account account, SessionCookies? candidate, bool newLogin)
        {
            // Reads attempting before it is cleared below; this client becomes the window's api.
            TormebexApi api = attempting!;
            var storage = new LocalStore(api.Origin, account.Id, window.stateDir);
            window.Options = storage.ReadOptions();
            window.aliases = storage.ContactAliases();
            // A restored session (newLogin false) counts as remembered. A new login saves the
            // candidate when there is one and otherwise forgets any stored session; with no disk
            // store the result is true.
            bool remembered = !newLogin ||
                (candidate != null ? disk!.Save(candidate) : disk?.Forget(null) ?? true);
            window.api = api;
            window.signInStore = disk;
            window.savedSession = remembered ? candidate : null;
            // Clearing attempting hands ownership of the client to the window, so the dispose in
            // the caller's finally block and in Detached skips it.
            attempting = null;
            window.me = account;
            window.storage = storage;
            window.ShowDirectory();
            // Warns when a new login could not be stored, or when keeping the session was asked
            // for but no session was exported.
            if (newLogin && (!remembered || keepSession && candidate == null))
                window.status.Text = "Не удалось запомнить вход.";
        }

        internal async void Restore()
        {
            // Does nothing without a saved session or once the window's lifetime is cancelled.
            if (previous is not { } saved || window.lifetime.IsCancellationRequested)
                return;
            // An unusable session is dropped from disk and the retry button is hidden, since
            // retrying it cannot work.
            if (!saved.IsUsable)
            {
                disk!.Forget(saved);
                previous = null;
                retry.IsVisible = false;
                ShowHint("Сеанс завершён. Войдите снова.");
                return;
            }
            // The inputs stay disabled for the whole attempt; finally turns them on again whatever
            // the outcome.
            enter.IsEnabled = retry.IsEnabled = remember.IsEnabled = false;
            ShowHint("Восстанавливаем вход…");
            try
            {
                attempting = new TormebexApi(address);
                attempting.ImportSession(saved);
                // Cancellation is checked again after the await, so a window that closed meanwhile
                // is not filled in.
                Account account = await attempting.CurrentAccount(window.lifetime.Token);
                if (!window.lifetime.IsCancellationRequested)
                    Complete(account, saved, false);
            }
            catch (OperationCanceledException) when (window.lifetime.IsCancellationRequested)
            {
            }
            catch (ApiError error) when (error.Status == HttpStatusCode.Unauthorized)
            {
                // A 401 means the stored session was refused, so it is forgotten and retry stays
                // hidden. Other errors below keep the session and offer retry.
                disk!.Forget(saved);
                previous = null;
                retry.IsVisible = false;
                ShowHint(Ui.Error(error));
            }
            catch (Exception error)
            {
                retry.IsVisible = true;
                ShowHint(Ui.Error(error));
            }
            finally
            {
                // On success Complete has already cleared attempting, so only a failed client is
                // disposed here.
                attempting?.Dispose();
                attempting = null;
                enter.IsEnabled = retry.IsEnabled = remember.IsEnabled = true;
            }
        }

        internal async void Submit(object? sender, RoutedEventArgs args)
        {
            // Blocks a second submit, for example by the Enter key, while a request is still
            // running.
            if (!enter.IsEnabled)
                return;
            // The first pass needs a handle and a password. After a challenge only the code is
            // checked.
            if (challenge == null &&
                (string.IsNullOrWhiteSpace(handle.Text) || string.IsNullOrEmpty(password.Text)))
            {
                ShowHint("Введите логин и пароль.");
                return;
            }
            if (challenge != null && string.IsNullOrWhiteSpace(code.Text))
            {
                ShowHint("Введите код.");
                return;
            }
            enter.IsEnabled = verify.IsEnabled = reset.IsEnabled = false;
            retry.IsVisible = false;
            ShowHint(challenge == null ? "Вход…" : "Проверка кода…");
            try
            {
                Account? account;
                if (challenge == null)
                {
                    // A fresh client is made for each password attempt, and any earlier one, such
                    // as one left from a failed try, is disposed.
                    attempting?.Dispose();
                    attempting = new TormebexApi(address);
                    // Sessions are kept only when a store exists and the box is ticked; Complete
                    // later uses the flag to export the session.
                    keepSession = disk != null && remember.IsChecked == true;
                    LoginStep step = await attempting.Login(handle.Text!.Trim(), password.Text!,
                        window.lifetime.Token, keepSession);
                    if (window.lifetime.IsCancellationRequested)
                        return;
                    password.Clear();
                    account = step.Account;
                    challenge = step.Challenge;
                    // On a challenge the form switches to code entry and returns. attempting is
                    // kept for VerifyCode, and finally still turns the buttons back on.
                    if (challenge != null)
                    {
                        handle.IsReadOnly = true;
                        remember.IsEnabled = false;
                        passwordRow.IsVisible = remember.IsVisible = enter.IsVisible = cancel.IsVisible = false;
                        codeRow.IsVisible = verify.IsVisible = reset.IsVisible = true;
                        ShowHint("Введите код из приложения или резервный код.");
                        code.Focus();
                        return;
                    }
                }
                else
                {
                    account = await attempting!.VerifyCode(challenge, code.Text!.Trim(), window.lifetime.Token);
                    if (window.lifetime.IsCancellationRequested)
                        return;
                    code.Clear();
                }
                // A step with neither account nor challenge is treated as bad data and shows up
                // through the error hint.
                if (account == null)
                    throw new InvalidDataException();
                Complete(account, keepSession ? attempting.ExportSession() : null, true);
            }
            catch (OperationCanceledException) when (window.lifetime.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                ShowHint(Ui.Error(error));
            }
            finally
            {
                // attempting is not disposed here; it is reused for verification, replaced on the
                // next password attempt, or disposed in Detached.
                enter.IsEnabled = verify.IsEnabled = reset.IsEnabled = true;
            }
        }

        internal void RetryClicked(object? sender, RoutedEventArgs args) => Restore();

        internal void KeyPressed(object? sender, KeyEventArgs args)
        {
            if (args.Key != Key.Enter)
                return;
            // Raising Click on the button for the current stage sends Enter through the same
            // Submit path and enabled check as a mouse click.
            args.Handled = true;
            (challenge == null ? enter : verify).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        internal void BackClicked(object? sender, RoutedEventArgs args) =>
            window.ShowLogin(address, false, "");

        internal void Detached(object? sender, VisualTreeAttachmentEventArgs args)
        {
            // Only a client still in progress is disposed, because Complete clears the field after
            // handing it over.
            attempting?.Dispose();
            attempting = null;
        }

        /// <summary>
        /// Posting at Loaded priority lets OnLoaded run after the current attach has finished, not
        /// inside the event.
        /// </summary>
        internal void Attached(object? sender, VisualTreeAttachmentEventArgs args) =>
            Dispatcher.UIThread.Post(OnLoaded, DispatcherPriority.Loaded);

        /// <summary>
        /// Once the screen is shown, a saved session is restored; otherwise the handle field takes
        /// the focus.
        /// </summary>
        void OnLoaded()
        {
            if (previous is not null) Restore();
            else handle.Focus();
        }
    }
}
