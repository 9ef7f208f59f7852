/*
 * Hosts one chat pane per open conversation as tabs, showing only the selected pane inside a
 * uniformly scaling Viewbox. Callers outside the window route typing, presence, calls, unread
 * state and group changes through it to the matching pane, most of them to the selected one.
 * Opening a conversation reuses or creates its pane and selects it. Selecting resizes the window
 * in proportion to the pane's own size, relabels the tab strip and refreshes the pane. Unread
 * refreshes are queued by id and drained later by RefreshUnreadTabs, and closing the last tab
 * closes the window.
 */
namespace BelvaRen;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using LostikPreview;

sealed class ChatWindow : Window {
    readonly TormebexApi api;
    readonly Account me;
    readonly LocalStore store;
    readonly CancellationToken token;
    readonly Action<Exception> report;
    readonly DirectoryWindow directory;
    readonly MessageAttention attention;
    /// <summary>
    /// Keyed by conversation id; insertion order is the tab order and decides which tab is selected
    /// after closing the current one.
    /// </summary>
    readonly OrderedDictionary<string, ChatPane> open = [];
    /// <summary>
    /// Ids of open panes whose unread state still needs refreshing.
    /// </summary>
    readonly HashSet<string> unreadUpdates = new(StringComparer.Ordinal);
    readonly Viewbox frame = new() { Stretch = Stretch.Uniform };
    ChatPane? selected;
    /// <summary>
    /// Pane size that the current window size corresponds to; ApplyPaneWidth scales the window from
    /// it when another pane size is selected.
    /// </summary>
    double layoutWidth = 577, layoutHeight = 492;

    public ChatWindow(TormebexApi api, Account me, LocalStore store, CancellationToken token, Action<Exception> report, DirectoryWindow directory, MessageAttention attention) {
        this.api = api; this.me = me; this.store = store; this.token = token; this.report = report; this.directory = directory; this.attention = attention;
        Ui.Apply(this, "BelvaRen · Переписка", 577, 492);
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Black;
        MinWidth = 430;
        Content = frame;
        // Focusing the window counts as reading the selected conversation.
        Activated += (_, _) => selected?.MarkRead();
        // Resizing is skipped while maximized or minimized, so it is reapplied when the state
        // changes back.
        PropertyChanged += (_, change) => { if (change.Property == WindowStateProperty) ApplyPaneWidth(); };
        attention.UnreadFrameChanged += SetUnreadFrame;
        // Unsubscribing on close stops the shared attention object from calling into a closed
        // window.
        Closed += (_, _) => attention.UnreadFrameChanged -= SetUnreadFrame;
        Closing += (_, _) => { foreach (var pane in open.Values) pane.Close(); };
    }

    public Task RefreshSelected() => selected?.Refresh() ?? Task.CompletedTask;
    /// <summary>
    /// A conversation counts as read only while this window is active and that tab is selected.
    /// </summary>
    public bool IsReading(string id) => IsActive && selected?.Id == id;
    public Account? ActivePeer => selected?.Peer;
    public IReadOnlyList<Account> ActiveGroupMembers => selected?.GroupMembers ?? Array.Empty<Account>();
    public void UpdatePresence() {
        selected?.UpdateTitle();
        selected?.UpdateGroupPresence();
    }
    /// <summary>
    /// A null id means any group may have changed, so the selected pane refreshes regardless of its
    /// id.
    /// </summary>
    public void GroupChanged(string? id) { if (selected != null && (id == null || selected.Id == id)) selected.RefreshGroup(true); }
    public void CloseGroupTab(string id) { if (open.TryGetValue(id, out var pane)) ClosePane(pane); }
    public void DraftGreeting(string text) => selected?.DraftGreeting(text);
    public void UpdateNetworkState() {
        foreach (var pane in open.Values) pane.UpdateNetworkState();
        UpdateTabs();
    }
    internal Message[] CachedHistory(string id) => open.TryGetValue(id, out var pane) ? pane.CachedHistory() : [];
    internal Task PickAttachment() => selected?.PickAttachment(false) ?? Task.CompletedTask;
    internal Task MentionContact() => selected?.ShareContact() ?? Task.CompletedTask;
    public void RefreshFormatToolbar() {
        foreach (var pane in open.Values) pane.RefreshFormatToolbar();
    }
    public void PeerTyping(string id) { if (open.TryGetValue(id, out var pane)) pane.PeerTyping(); }
    public void QueueUnreadUpdate(string? id) {
        // A null id queues every open tab; ids with no open tab are ignored.
        if (id == null) unreadUpdates.UnionWith(open.Keys);
        else if (open.ContainsKey(id)) unreadUpdates.Add(id);
    }
    public async Task RefreshUnreadTabs() {
        // The queue is copied and cleared before any await, so ids queued during the refreshes
        // stay for the next pass.
        string[] queued = [.. unreadUpdates];
        unreadUpdates.Clear();
        foreach (string id in queued) {
            if (token.IsCancellationRequested) return;
            // Оставляем вкладку в очереди, если обновление не удалось, чтобы фоновый цикл повторил его.
            if (open.TryGetValue(id, out var pane) && !await pane.RefreshUnread()) unreadUpdates.Add(id);
        }
    }
    void SetUnreadFrame(bool visible) => selected?.View.SetLiveUnreadFrame(visible);

    public void ShowConversation(Conversation conversation) {
        if (!open.TryGetValue(conversation.Id, out var pane)) {
            // The pane gets the same reading check as IsReading, plus callbacks to redraw tabs and
            // to close its own tab by id.
            pane = new ChatPane(api, me, conversation, store, token, () => IsActive && selected?.Id == conversation.Id, report, directory, UpdateTabs, CloseGroupTab);
            open.Add(conversation.Id, pane);
        }
        Select(pane);
    }

    void Select(ChatPane pane) {
        // The previous pane's menu is hidden so it does not stay open when that pane is shown
        // again.
        selected?.View.ShowMenu(false);
        selected = pane;
        frame.Child = pane;
        // Must run after selected is set, because the resize reads the new pane's size.
        ApplyPaneWidth();
        UpdateLabels();
        pane.FocusComposer();
        pane.UpdateGroupPresence();
        pane.Refresh();
    }

    public void SetCall(CallSession? call, string id) {
        if (!open.TryGetValue(id, out var pane)) return;
        pane.SetCall(call);
        if (selected == pane) ApplyPaneWidth();
    }

    void ApplyPaneWidth() {
        // Nothing changes when the stored width already matches the pane or the window is not in
        // its normal state.
        if (selected == null || layoutWidth == selected.Width || WindowState != WindowState.Normal) return;
        // The window keeps any user scaling: a window resized to 700 for a 577-wide layout,
        // switching to an 800-wide pane, becomes Math.Round(700 × 800 / 577) = 970.
        double width = Math.Round(Width * selected.Width / layoutWidth);
        var area = Screens.ScreenFromWindow(this)?.WorkingArea;
        // WorkingArea is in device pixels, so it is divided by RenderScaling to cap the size in
        // window units.
        Width = area is { } value ? Math.Min(width, value.Width / RenderScaling) : width;
        double height = Math.Round(Height * selected.Height / layoutHeight);
        Height = area is { } workingArea ? Math.Min(height, workingArea.Height / RenderScaling) : height;
        // Moves the window back inside the working area; Math.Max keeps the clamp range valid when
        // the window is larger than the area.
        if (area is { } currentArea)
            Position = new PixelPoint(Math.Clamp(Position.X, currentArea.X, Math.Max(currentArea.X, (int)(currentArea.Right - Width * RenderScaling))),
                                      Math.Clamp(Position.Y, currentArea.Y, Math.Max(currentArea.Y, (int)(currentArea.Bottom - Height * RenderScaling))));
        layoutWidth = selected.Width;
        layoutHeight = selected.Height;
    }

    internal void CallLayoutChanged(ChatPane pane) { if (pane == selected) ApplyPaneWidth(); }

    public void UpdateLabels() {
        if (selected == null) return;
        selected.UpdateLabels();
        UpdateTabs();
    }

    void UpdateTabs() {
        // The tab strip lives in the selected pane's view, so it is rebuilt there with a select
        // and a close callback for each tab.
        selected?.View.SetLiveTabs([.. open.Values.Select(item => new LiveTab(item.DisplayName, item == selected, item.IsPeerTyping, item.HasUnread, () => Select(item), () => ClosePane(item)))], RosterIcons.Get("tray-unread"), attention.UnreadFrameVisible);
    }

    void ClosePane(ChatPane pane) {
        pane.Close();
        open.Remove(pane.Id);
        unreadUpdates.Remove(pane.Id);
        // Closing the selected tab selects the most recently opened remaining one; otherwise the
        // current tab is selected again to refresh its tabs.
        if (open.Count == 0) Close();
        else Select(selected == pane ? open.Values.Last() : selected!);
    }
}
