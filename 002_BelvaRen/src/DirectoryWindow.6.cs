/*
 * Keeps the directory window in step with a live Tormebex connection and tears that connection
 * down. Watch loops for as long as its token allows: it loads server features, runs the service
 * event stream, and reconnects with a growing delay after each drop. Events from the stream go to
 * the roster, the chat window, the event timer and the pending alert set. Presence updates pass
 * through PresenceChanged, which can start a throttled status-text fetch and show notices. SignOut
 * and Report both end in EndSession, which clears the per-session state and disposes the API
 * client and the session token source.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform.Storage;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using LostikPreview;

namespace BelvaRen;

sealed partial class DirectoryWindow : Window
{
    private sealed record ContactAlerts(bool? Online = null, bool? Status = null);
    private sealed record ContactFolder(string Id, string Name);
    private sealed partial record FolderHeader(string Id, string Name, int Total, int? Online);
    private static readonly ContactAlerts DefaultContactAlerts = new();
    /// <summary>
    /// Case-insensitive comparison that follows the ru-RU culture rules rather than ordinal order.
    /// </summary>
    private static readonly StringComparer Names = StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), ignoreCase: true);

    private void PresenceChanged(Dictionary<string, ProfilePresence> values)
    {
        var previous = presence;
        // With more than 50 distinct watched peers, the incoming map counts as a partial update
        // and is merged into a copy; otherwise it replaces the whole map. Take(51) stops counting
        // early: 60 peers yield 51, which is over 50, so the maps merge. Copying rather than
        // mutating keeps previous intact for the comparisons below.
        if (PresencePeers().Concat(ActiveGroupPeers).DistinctBy(p => p.Id).Take(51).Count() > 50)
        {
            presence = new Dictionary<string, ProfilePresence>(previous, StringComparer.Ordinal);
            foreach (var (id, value) in values)
            {
                presence[id] = value;
            }
        }
        else presence = values;
        // A peer that has just become visible and online clears the throttle, so its status text
        // is fetched at once rather than after the 30-second wait.
        if (values.Any(pair => pair.Value is { Visible: true, Online: true } &&
        previous.GetValueOrDefault(pair.Key) is not { Visible: true, Online: true }))
        {
            lastStatusFetch = null;
            if (session is { } active)
            {
                _ = RefreshStatusText(active.Token);
            }
        }
        PaintRoster();
        chat?.UpdatePresence();
        // Only one notice shows at a time, so an open notice suppresses the arrival alert.
        if (notice is not null)
        {
            return;
        }
        // Only a contact that was already shown as visible and offline and
        // now becomes online reads as "Contact is online".
        var arrived = AlertPeers().FirstOrDefault(peer => OnlineAlertEnabled(peer.Id) &&
        previous.TryGetValue(peer.Id, out var before) &&
        before is { Visible: true, Online: false } &&
        values.TryGetValue(peer.Id, out var now) && now is { Visible: true, Online: true });
        if (arrived is not null)
        {
            ShowNotice(DisplayName(arrived), null, DateTimeOffset.Now,
            Avatar(arrived, 44), () => OpenContact(arrived), null,
            "Контакт в сети").SetPresence(true);
        }
    }

    /// <summary>
    /// Fetches status text for at most one page of visible online peers per call, rotating pages by
    /// request number. A fetch runs at most once every 30 seconds unless lastStatusFetch is
    /// cleared.
    /// </summary>
    private async Task RefreshStatusText(CancellationToken token)
    {
        const int pageSize = 12;
        if (lastStatusFetch is { } fetched &&
        Stopwatch.GetElapsedTime(fetched) < TimeSpan.FromSeconds(30))
        {
            return;
        }
        if (api is not { } service || presence.Count == 0) return;
        // The timestamp is set before any await, so a second call made while this one runs is
        // throttled too.
        lastStatusFetch = Stopwatch.GetTimestamp();
        var ticket = ++statusRequest;
        var peers = ActiveGroupPeers.Concat(AlertPeers())
        .DistinctBy(p => p.Id).Where(p => presence.TryGetValue(p.Id, out var value) &&
        value is { Visible: true, Online: true })
        .OrderBy(p => p.Id, StringComparer.Ordinal).ToArray();
        if (peers.Length == 0) return;
        var pages = (peers.Length + pageSize - 1) / pageSize;
        // Example: 30 peers give 3 pages; ticket 1 skips 12, ticket 2 skips 24, and ticket 3 skips
        // 0. The uint casts keep the remainder non-negative even after the counter wraps.
        var peersToFetch = peers.Skip((int)((uint)ticket % (uint)pages) * pageSize).Take(pageSize).ToArray();
        var values = await Task.WhenAll(peersToFetch.Select(async peer =>
        {
            try
            {
                // A failed profile call gives null for that peer, which leaves its stored status
                // unchanged.
                return (peer.Id, (string?)(await service.Profile(peer.Handle, token)).Status);
            }
            catch (Exception error) when (CallFailure(error))
            {
                return (peer.Id, null);
            }
        }));
        // Results are dropped if a newer request has started or the session was cancelled.
        if (token.IsCancellationRequested || ticket != statusRequest) return;
        Account? updated = null;
        var changed = false;
        foreach (var item in values)
        {
            if (item.Item2 is { } value && (!moods.TryGetValue(item.Item1, out var displayed) || displayed != value))
            {
                // A notice is raised only when an already known status changes to a non-empty one
                // for a peer who is still online. The first load of a status, where displayed is
                // null, stays silent, and only the first qualifying peer is reported.
                if (displayed is not null && value.Length > 0 && presence.TryGetValue(item.Item1, out var online) &&
                online is { Visible: true, Online: true } && updated is null)
                {
                    updated = peersToFetch.FirstOrDefault(p => p.Id == item.Item1);
                }
                moods[item.Item1] = value;
                changed = true;
            }
        }
        if (!changed) return;
        PaintRoster();
        chat?.UpdatePresence();
        if (notice is null && updated is not null)
        {
            ShowNotice(DisplayName(updated), moods[updated.Id],
            DateTimeOffset.Now,
            Avatar(updated, 44), () => Show(View.Online),
            null, "Новый статус").SetPresence(true);
        }
    }

    private async Task LoadFeatures(TormebexApi service, CancellationToken token)
    {
        TormebexApi.ClientFeatures features;
        try
        {
            features = await service.Features(token);
        }
        catch (ApiError error) when (error.Status == HttpStatusCode.NotFound)
        {
            // A 404 reply means the server has no features endpoint, so every feature is treated
            // as off. The other listed errors return early and keep the flags from before.
            features = new(false, false, false, false, false);
        }
        catch (Exception error) when (error is ApiError or HttpRequestException or IOException or JsonException or OperationCanceledException)
        {
            return;
        }
        if (token.IsCancellationRequested) return;
        desktopPresenceAvailable = features.DesktopPresence;
        // If invisibility was requested but the server cannot provide it, the connection switches
        // to disconnected rather than staying visible.
        if (!desktopPresenceAvailable && requestedMode == ConnectionMode.Invisible)
        {
            SelectConnection(ConnectionMode.Disconnected);
            if (status is not null) status.Text = "Невидимость недоступна. Tormebex отключён.";
            return;
        }
        if (!desktopPresenceAvailable) appliedInvisible = false;
        PaintConnection();
        BuzzAvailable = features.ChatBuzz;
        FormatAvailable = features.FormatV1;
        // Calls need both server support and native call media. Calls are reset only when they
        // change from available to unavailable.
        var callsAvailable = features.Calls && NativeCallMedia.IsAvailable;
        if (!callsAvailable && CallsAvailable) ResetCalls();
        CallsAvailable = callsAvailable;
        UpdateRosterActions();
        if (!features.Birthdays && birthdaysAvailable) ResetBirthdays();
        birthdaysAvailable = features.Birthdays;
        if (birthdaysAvailable) RefreshBirthdays(token, force: false);
        chat?.RefreshFormatToolbar();
    }

    private async Task ReceiveBuzz(string id, CancellationToken token)
    {
        if (!BuzzAvailable || api is not { } service || storage is not { } db) return;
        // Returns early unless at least one effect is enabled. Sound counts only when both
        // BuzzSounds and MessageSounds are on.
        if (!Options.BuzzAlerts && !Options.BuzzShake && (!Options.BuzzSounds || !Options.MessageSounds)) return;
        try
        {
            if (db.IsMuted(id)) return;
            var conversation = await service.Chat(id, token);
            // Only direct conversations with a single peer produce a buzz.
            if (token.IsCancellationRequested || conversation.DirectPeer is not { } peer) return;
            if (Options.MessageSounds && Options.BuzzSounds) audio.Play(DesktopSound.Buzz);
            if (Options.BuzzAlerts && noticeMessage is null)
            {
                ShowNotice(DisplayName(peer), null, DateTimeOffset.Now,
                Avatar(peer, 44), () => OpenConversation(conversation, true), null,
                "Будильник от");
            }
            // The chat window shakes if it is open, otherwise this window does.
            Window? target = chat ?? (Window)this;
            // Keeps two shakes of the same window from overlapping. The finally block clears the
            // marker only if no other window has taken it over.
            if (Options.BuzzShake && !ReferenceEquals(buzzingWindow, target))
            {
                buzzingWindow = target;
                try { await WindowShake.Play(target, token); }
                finally { if (ReferenceEquals(buzzingWindow, target)) buzzingWindow = null; }
            }
        }
        catch (Exception error) when (error is ApiError or HttpRequestException or IOException or SqliteException or OperationCanceledException) { }
    }

    /// <summary>
    /// Reconnect delays double from 1 second: 1, 2, 4, 8 and 16 seconds, then 20 seconds for every
    /// later attempt. Features are reloaded before each connection attempt.
    /// </summary>
    private async Task Watch(TormebexApi service, CancellationToken token)
    {
        var seconds = 1;
        while (!token.IsCancellationRequested)
        {
            UpdateConnection(BrandIcon.Waiting);
            await LoadFeatures(service, token);
            if (token.IsCancellationRequested) break;
            try
            {
                await service.Watch(() =>
                {
                    if (token.IsCancellationRequested) return;
                    // The connect callback resets the backoff, so the next drop retries after 1
                    // second again.
                    seconds = 1;
                    UpdateConnection(BrandIcon.Online);
                    SyncCall();
                    chat?.QueueUnreadUpdate(null);
                    eventTimer.Start();
                }, (type, id) =>
                {
                    if (token.IsCancellationRequested) return;
                    // events.gap may hide missed call changes, so the call is synced and the event
                    // continues through the message handling below.
                    if (type is "call.changed" or "events.gap") SyncCall();
                    if (type == "call.changed") return;
                    if (type == "conversation.buzz" && id is not null)
                    {
                        _ = ReceiveBuzz(id, token);
                        return;
                    }
                    if (type == "conversation.typing" && id is not null)
                    {
                        // Typing events arrive on the shared events channel while
                        // the relevant conversation window belongs to ChatWindow.
                        chat?.PeerTyping(id);
                        return;
                    }
                    // A gap means any group may have changed, and id may then be null.
                    var groupChanged = type == "message.changed" || type == "events.gap";
                    if (type.StartsWith("message.", StringComparison.Ordinal) ||
                    type == "conversation.read" || type == "events.gap") rosterDirty = true;
                    if (groupChanged) chat?.GroupChanged(id);
                    if (type == "message.created" && id is not null &&
                    WantsMessageAlerts)
                    {
                        // Buffer the identity; the event timer fetches and
                        // alerts later.
                        pendingAlerts.Add(id);
                    }
                    if (type.StartsWith("message.", StringComparison.Ordinal) ||
                    type == "conversation.read" || type == "events.gap")
                    {
                        chat?.QueueUnreadUpdate(id);
                    }
                    if (type.StartsWith("message.", StringComparison.Ordinal) ||
                    type.StartsWith("conversation.", StringComparison.Ordinal) ||
                    type == "events.gap")
                    {
                        // The timer coalesces chat fetches for bursts of events.
                        eventTimer.Start();
                    }
                }, token, WatchedProfiles, values =>
                {
                    if (!token.IsCancellationRequested) PresenceChanged(values);
                },
                desktopPresenceAvailable ? hidden =>
                {
                    if (token.IsCancellationRequested) return;
                    appliedInvisible = hidden;
                    PaintConnection();
                } : null);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error) when (error is HttpRequestException or IOException or WebSocketException or OperationCanceledException)
            {
                // Transient failure; reconnect below after a delay.
            }
            if (token.IsCancellationRequested) break;
            // After a drop the presence map is cleared, so the roster shows no stale online peers
            // while waiting to reconnect.
            presence.Clear();
            PaintRoster();
            chat?.UpdatePresence();
            UpdateConnection(BrandIcon.Offline);
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), token); }
            catch (OperationCanceledException) { break; }
            // Example: after a 16-second wait, seconds becomes min(32, 20), which is 20.
            seconds = Math.Min(seconds * 2, 20);
        }
    }

    private async Task SignOut()
    {
        // The service is captured before the await so that the check below can tell whether a new
        // sign-in replaced it.
        var service = api;
        var token = session?.Token ?? lifetime.Token;
        if (service is null) return;
        // The saved sign-in is forgotten before logout, so a failed logout call still leaves it
        // removed.
        ForgetSignIn();
        try { await service.Logout(token); }
        catch (Exception error) when (error is ApiError or HttpRequestException or OperationCanceledException) { }
        // Another sign-in may have replaced this session in the meantime.
        if (!ReferenceEquals(api, service)) return;
        EndSession();
        ShowLogin(service.Origin.ToString());
    }

    private void Report(Exception error)
    {
        // A disconnect stops the shared network task; errors from that
        // normal stop are not reported.
        if (requestedMode == ConnectionMode.Disconnected &&
        error is ApiError or HttpRequestException or IOException or OperationCanceledException) return;
        // An unauthorized reply ends the session and returns to the login screen with the error.
        // Other errors are only shown in the status text.
        if (error is ApiError { Status: HttpStatusCode.Unauthorized })
        {
            // The origin is read before EndSession sets api to null.
            var origin = api?.Origin.ToString() ?? defaultOrigin;
            ForgetSignIn();
            EndSession();
            ShowLogin(origin, false, Ui.Error(error));
        }
        else if (status is not null) status.Text = Ui.Error(error);
    }

    private void ForgetSignIn()
    {
        if (savedSession is { } session) signInStore?.Forget(session);
    }

    /// <summary>
    /// Cancelling the session before disposing it lets pending tasks observe cancellation. The API
    /// client is disposed only after the chat window is closed.
    /// </summary>
    private void EndSession()
    {
        ResetCalls();
        StopNetwork();
        requestedMode = ConnectionMode.Online;
        desktopPresenceAvailable = appliedInvisible = false;
        connectionState = BrandIcon.Disconnected;
        ResetBirthdays();
        foreach (var window in eventWindows.Values.ToArray()) window.Close();
        session?.Cancel();
        attention.Reset();
        refreshAgain = false;
        notice?.Close();
        pendingAlerts.Clear();
        lastAlert.Clear();
        presence.Clear();
        moods.Clear();
        lastStatusFetch = null;
        BuzzAvailable = false;
        FormatAvailable = false;
        // Only avatars that finished loading are disposed; bitmaps from tasks still running are
        // dropped with the dictionary.
        foreach (var task in avatars.Values)
        {
            if (task.IsCompletedSuccessfully) task.Result?.Dispose();
        }
        avatars.Clear();
        chat?.Close();
        chat = null;
        api?.Dispose();
        api = null;
        signInStore = null;
        savedSession = null;
        // The session was cancelled earlier, so disposing it here comes after every listener has
        // seen the cancellation.
        session?.Dispose();
        session = null;
        status = null;
        connection = null;
        connectionIcon = null;
        rosterMenu?.Close();
        contactMenu?.Close();
        ResetOwnStatus();
        PaintConnection();
    }
}
