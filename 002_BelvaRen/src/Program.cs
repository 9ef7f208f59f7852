/*
 * Wraps the Tormebex web API for the desktop client: calls, chats, profiles, media, release
 * downloads and a live event socket. Nearly every method goes through Send or Request, which
 * prefix "api/v1/", encode bodies as snake_case JSON, add an Origin header when a body is sent and
 * turn a failed status into ApiError via CheckStatus. Calls share one cookie container, so a
 * session from Login, VerifyCode or ImportSession is reused by both HTTP clients and by the socket
 * in Watch. PauseTransport cancels in-flight work that was linked through UseTransport and refuses
 * new work until ResumeTransport runs again.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Platform;
using Microsoft.Data.Sqlite;

namespace BelvaRen;

internal sealed class TormebexApi : IDisposable
{
    private const string SessionCookie = "tormebex_session";
    private readonly HttpClient http, uploads;
    private readonly CookieContainer cookies = new();
    private readonly object transportLock = new();
    /// <summary>
    /// Shared cancellation for network work. It is null while paused, and each request links its
    /// own token to it through UseTransport.
    /// </summary>
    private CancellationTokenSource? transport = new();
    /// <summary>
    /// Volatile because SetInvisible writes it from the caller's thread while the WatchPresence
    /// loop reads it on another.
    /// </summary>
    private volatile bool invisible;
    public TormebexApi(string server)
    {
        if (!Uri.TryCreate(server.Trim(), UriKind.Absolute, out var site) ||
            (site.Scheme != Uri.UriSchemeHttps && (site.Scheme != Uri.UriSchemeHttp || !site.IsLoopback)) ||
            site.AbsolutePath != "/" || site.UserInfo.Length != 0 || site.Query.Length != 0 || site.Fragment.Length != 0)
        { throw new ArgumentException("Укажите HTTPS-адрес сайта Tormebex. HTTP доступен для локального сервера."); }
        Origin = site;
        // With redirects off, a 3xx reply reaches CheckStatus as a non-success status and becomes
        // an ApiError, so cookies never go to a redirect target. The 12 s timeout applies to each
        // request made through this client; the socket in Watch does not use it. Uploads share the
        // handler and its cookies but have ten minutes, since sending their body takes longer.
        var handler = new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false };
        http = new(handler) { BaseAddress = site, Timeout = TimeSpan.FromSeconds(12) };
        // Passing false means disposing uploads leaves the shared handler alive. Only http
        // disposes it, which is why Dispose releases uploads first.
        uploads = new(handler, false) { BaseAddress = site, Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        uploads.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
    }
    public Uri Origin { get; }
    public async Task<CurrentCall?> ReadCall(CancellationToken token) => await Get<CurrentCall>("client/calls", token);
    public async Task<IReadOnlyList<Account>> CallMembers(string id, CancellationToken token) => (await ReadGroup(id, token)).Members;
    public Task<CallState> StartCall(string conversation, bool video, CancellationToken token) => Send<CallState>(HttpMethod.Post, "client/calls/" + Esc(conversation), new { video }, token);
    public Task<CallState> AcceptCall(string id, CancellationToken token) => Send<CallState>(HttpMethod.Post, $"client/calls/{Esc(id)}/accept", new { }, token);
    public Task<CallAccess> JoinCall(string id, CancellationToken token) => Send<CallAccess>(HttpMethod.Post, $"client/calls/{Esc(id)}/join", new { }, token);
    public Task EndCall(string id, CancellationToken token, bool disconnecting = false) => Send<object>(HttpMethod.Post, $"client/calls/{Esc(id)}/end", new { }, token, disconnecting);
    public async Task<SiteAnnouncement> Announcement(CancellationToken token) => await Get<SiteAnnouncement>("platform/status", token);
    public async Task<DesktopNewsPage> News(string before, CancellationToken token) => await Get<DesktopNewsPage>("client/news" + (before.Length == 0 ? "" : "?before=" + Esc(before)), token);
    public async Task<DesktopRelease?> AvailableRelease(CancellationToken token)
    {
        // Builds exist only for win-x64, so other systems never ask the server.
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64) { return null; }
        try
        {
            DesktopRelease? release = (await Get<DesktopReleaseResponse>("client/release?platform=win-x64", token)).Release;
            // A release is dropped unless DesktopUpdate.TryGetVersion accepts it. A 404 from the
            // server also reads as "no update" rather than as an error.
            return release is not null && DesktopUpdate.TryGetVersion(release, out _) ? release : null;
        }
        catch (ApiError error) when (error.Status == HttpStatusCode.NotFound) { return null; }
    }
    public async Task<string> DownloadRelease(DesktopRelease release, string output, IProgress<int> progress, CancellationToken token)
    {
        // The linked source ties the download to both the caller's token and PauseTransport. It
        // also caps the whole transfer at ten minutes, independent of the 12 s client timeout.
        using var network = UseTransport(token);
        network.CancelAfter(TimeSpan.FromMinutes(10));
        token = network.Token;
        string finalPath = DesktopUpdate.ArchivePath(release, output);
        Directory.CreateDirectory(output);
        // Writing to a randomly named .part file means a partial or failed download never occupies
        // finalPath. The finally block removes the file on any failure.
        string temporary = Path.Combine(output, ".update-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            using var response = await http.GetAsync("api/v1/client/release/download?version=" + Esc(release.Version), HttpCompletionOption.ResponseHeadersRead, token);
            await CheckStatus(response, token);
            // Content-Length must match the advertised size before any bytes are written. A
            // missing header gives null and fails the check as well.
            if (response.Content.Headers.ContentLength != release.Size) { throw new IOException("Размер архива не совпал."); }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var input = await response.Content.ReadAsStreamAsync(token);
            long read = 0;
            int previous = 0;
            await using (var stream = File.Create(temporary))
            {
                byte[] block = new byte[65536];
                for (int n; (n = await input.ReadAsync(block, token)) > 0;)
                {
                    read += n;
                    // The running count is checked on every block, so a server sending more than
                    // it announced is cut off early.
                    if (read > release.Size) { throw new IOException("Размер архива не совпал."); }
                    await stream.WriteAsync(block.AsMemory(0, n), token);
                    hash.AppendData(block, 0, n);
                    // Reports only rising percentages below 100. For example, with Size 1,000,000
                    // the first 65,536-byte block gives 6, and 100 is reported only after the file
                    // is moved.
                    int percent = (int)(read * 100 / release.Size);
                    if (percent > previous && percent < 100)
                    {
                        previous = percent;
                        progress.Report(percent);
                    }
                }
            }
            // Both the byte count and the SHA-256 digest must match the release. A Sha256 value
            // that is not valid hex makes Convert.FromHexString throw.
            if (read != release.Size || !hash.GetHashAndReset().AsSpan().SequenceEqual(Convert.FromHexString(release.Sha256)))
            { throw new IOException("Архив не прошёл проверку SHA-256."); }
            // A cancellation that arrives after hashing still prevents the archive from replacing
            // an existing file.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, finalPath, true);
            progress.Report(100);
            return finalPath;
        }
        finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
    }
    public void ResumeTransport()
    {
        // Only creates a new source when paused, so repeated calls keep the current one.
        lock (transportLock) { transport ??= new(); }
    }
    public void PauseTransport()
    {
        CancellationTokenSource? stopping;
        // The field is swapped under the lock, but cancelling happens outside it, so callbacks run
        // by Cancel cannot block UseTransport callers.
        lock (transportLock) { stopping = transport; transport = null; }
        stopping?.Cancel();
        stopping?.Dispose();
    }
    private CancellationTokenSource UseTransport(CancellationToken token)
    {
        lock (transportLock)
        {
            // While paused, every linked request fails immediately with HttpRequestException
            // instead of reaching the network.
            if (transport is null) { throw new HttpRequestException("Клиент отключён."); }
            // The caller owns the returned linked source and must dispose it, which every caller
            // does with using.
            return CancellationTokenSource.CreateLinkedTokenSource(token, transport.Token);
        }
    }
    public void SetInvisible(bool value) => invisible = value;
    public async Task<LoginStep> Login(string handle, string password, CancellationToken token, bool remember = false)
    {
        using var response = await Request(HttpMethod.Post, "auth/login", new { handle, password, remember }, token);
        // A 202 reply means a second factor is needed. The returned challenge is then passed to
        // VerifyCode together with the user's code.
        if (response.StatusCode == HttpStatusCode.Accepted)
        {
            var step = await Decode<ChallengeReply>(response, token);
            return new(null, step.Challenge);
        }
        return new(await Decode<Account>(response, token), null);
    }
    public Task<Account> VerifyCode(string challenge, string code, CancellationToken token) =>
        Send<Account>(HttpMethod.Post, "auth/mfa/login", new { challenge, code }, token);
    public Task<Account> CurrentAccount(CancellationToken token) => Get<Account>("auth/me", token);
    /// <summary>
    /// On HTTPS the device cookie carries the __Host- prefix, which requires it to be Secure and
    /// set for path "/".
    /// </summary>
    private string DeviceCookie => Origin.Scheme == Uri.UriSchemeHttps ? "__Host-tormebex_browser" : "tormebex_browser";
    public SessionCookies? ExportSession()
    {
        var stored = cookies.GetCookies(Origin);
        var session = stored[SessionCookie];
        var device = stored[DeviceCookie];
        // Both cookies must exist and carry an expiry. A cookie without Expires has MinValue ticks
        // and is treated as not worth saving.
        if (session is null || session.Expires.Ticks <= 0 || device is null || device.Expires.Ticks <= 0) { return null; }
        // The saved session expires with whichever cookie expires first.
        var expiry = new DateTimeOffset(session.Expires < device.Expires ? session.Expires : device.Expires);
        var saved = new SessionCookies(session.Value, device.Value, expiry);
        // Returned only if the record's IsUsable is true; otherwise null, the same as when cookies
        // are missing.
        return saved.IsUsable ? saved : null;
    }
    public void ImportSession(SessionCookies saved)
    {
        if (!saved.IsUsable) { throw new ArgumentException("Expired or invalid saved session", nameof(saved)); }
        foreach (var (name, value) in new[] { (SessionCookie, saved.Session), (DeviceCookie, saved.Device) })
        {
            // Both cookies are restored for the whole site, with Secure following the scheme to
            // match DeviceCookie's naming.
            cookies.Add(Origin, new Cookie(name, value, "/")
            {
                Expires = saved.Expires.UtcDateTime,
                Secure = Origin.Scheme == Uri.UriSchemeHttps,
                HttpOnly = true
            });
        }
    }
    public Task Logout(CancellationToken token) => Send<object>(HttpMethod.Post, "auth/logout", new { }, token, true);
    /// <summary>
    /// The before cursor is sent even when empty.
    /// </summary>
    public Task<Page<Conversation>> Chats(string before, CancellationToken token) => Get<Page<Conversation>>("conversations/page?before=" + Esc(before), token);
    public async Task<long> UnreadConversations(CancellationToken token) => (await Get<ConversationState>("conversations/state", token)).Unread;
    public Task<Page<Account>> Contacts(string handle, string before, string query, CancellationToken token) => Get<Page<Account>>($"users/{Esc(handle)}/connections?kind=mutual&before={Esc(before)}&q={Esc(query)}", token);
    public Task<Page<Account>> SearchPeople(string query, string after, CancellationToken token) => Get<Page<Account>>("search/users?q=" + Esc(query) + "&after=" + Esc(after), token);
    public Task<ProfileDetails> Profile(string handle, CancellationToken token) => Get<ProfileDetails>("users/" + Esc(handle), token);
    public Task<ProfileDetails> SaveProfileStatus(string? status, CancellationToken token) => Send<ProfileDetails>(HttpMethod.Put, "profile", new { status }, token);
    public async Task<Account?> GroupMember(string conversationId, string userId, CancellationToken token) => (await ReadGroup(conversationId, token)).Members.FirstOrDefault(member => member.Id == userId);
    public Task<Relationship> ContactRelationship(string handle, CancellationToken token) => Get<Relationship>("users/" + Esc(handle) + "/relationship", token);
    public Task<Relationship> Follow(string handle, bool follow, CancellationToken token) => Send<Relationship>(follow ? HttpMethod.Put : HttpMethod.Delete, "users/" + Esc(handle) + "/follow", new { }, token);
    public async Task<PresenceException?> GetPresenceException(string person, CancellationToken token)
    {
        string after = "";
        // Walks the exception pages with the server's cursor until the person is found or
        // NextCursor is null or empty. The first request sends an empty after value.
        do
        {
            var page = await Get<Page<PresenceException>>("profile/privacy/exceptions/desktop_presence?after=" + Esc(after), token);
            var exception = page.Items.FirstOrDefault(rule => rule.User.Id == person);
            if (exception is not null) { return exception; }
            after = page.NextCursor ?? "";
        } while (after.Length > 0);
        return null;
    }
    public Task SetPresenceException(string person, bool? allowed, long version, CancellationToken token) =>
        Send<object>(allowed is null ? HttpMethod.Delete : HttpMethod.Put,
            "profile/privacy/exceptions/desktop_presence/" + Esc(person), new { allowed, version }, token);
    public Task SetBlocked(string handle, bool blocked, CancellationToken token) => Send<object>(blocked ? HttpMethod.Put : HttpMethod.Delete, "users/" + Esc(handle) + "/block", new { }, token);
    public Task<Page<Account>> Blocks(string before, CancellationToken token) => Get<Page<Account>>("blocks?before=" + Esc(before), token);
    public Uri ProfileLink(string handle) => new(Origin, "/u/" + Esc(handle));
    public Task<byte[]> ProfileArt(string? value, CancellationToken token)
    {
        // The value may be relative or absolute, but it must resolve to this site's scheme, host
        // and port and to a media path ending in a GUID. Anything else yields an empty array
        // instead of a request.
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(Origin, value, out var address) ||
            address.GetLeftPart(UriPartial.Authority) != Origin.GetLeftPart(UriPartial.Authority) ||
            !address.AbsolutePath.StartsWith("/api/v1/media/", StringComparison.Ordinal) ||
            !Guid.TryParse(address.AbsolutePath["/api/v1/media/".Length..], out var id))
        { return Task.FromResult(Array.Empty<byte>()); }
        return Download(id.ToString(), token);
    }
    public async Task<Bitmap?> Avatar(string? value, CancellationToken token)
    {
        // Uses the same origin and path rules as ProfileArt, but without the GUID check, because
        // the resolved address is fetched as is.
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(Origin, value, out var address) ||
            address.GetLeftPart(UriPartial.Authority) != Origin.GetLeftPart(UriPartial.Authority) ||
            !address.AbsolutePath.StartsWith("/api/v1/media/", StringComparison.Ordinal)) { return null; }
        using var network = UseTransport(token);
        token = network.Token;
        using var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token);
        // A failed status, a missing Content-Length, zero length or more than 4 MiB all give null
        // rather than an exception.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is not > 0 or > 4 * 1024 * 1024) { return null; }
        await using var content = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer, token);
        buffer.Position = 0;
        // Decoded to 180 pixels wide, with the height following the image's aspect ratio.
        return Bitmap.DecodeToWidth(buffer, 180);
    }
    public Task<Conversation> Chat(string id, CancellationToken token) => Get<Conversation>("conversations/" + Esc(id), token);
    public async Task<Conversation> StartChat(string peer, CancellationToken token)
    {
        var created = await Send<IdReply>(HttpMethod.Post, "conversations", new { peer_handle = peer }, token);
        return await Chat(created.Id, token);
    }
    public async Task<Conversation> CreateGroup(string title, CancellationToken token)
    {
        // A fresh client_id is generated for each call, so two calls create two groups.
        var created = await Send<IdReply>(HttpMethod.Post, "conversations/group", new { client_id = Guid.NewGuid().ToString(), title }, token);
        return await Chat(created.Id, token);
    }
    public Task<ChatGroupDetails> ReadGroup(string id, CancellationToken token) => Get<ChatGroupDetails>("conversations/" + Esc(id) + "/group", token);
    public Task<ChatGroupInvitation[]> GroupInvitations(CancellationToken token) => Get<ChatGroupInvitation[]>("group-invitations", token);
    public Task<ChatGroupChange> ChangeGroup(string id, ChatGroupAction action, CancellationToken token) => Send<ChatGroupChange>(HttpMethod.Post, "conversations/" + Esc(id) + "/group", action, token);
    public Task Invite(string id, string handle, CancellationToken token) => ChangeGroup(id, new("invite", "", handle.TrimStart('@'), ""), token);
    public async Task<MediaFile> Upload(Stream stream, string name, string kind, string account, CancellationToken token)
    {
        // Disposing the form disposes its StreamContent, and with it the caller's stream.
        using var form = new MultipartFormDataContent();
        form.Add(new StreamContent(stream), "file", name);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/media?kind=" + Esc(kind)) { Content = form };
        request.Headers.Add("Origin", Origin.GetLeftPart(UriPartial.Authority));
        // The upload goes through the ten-minute client. Besides the Origin header it names the
        // account the file is expected to belong to.
        request.Headers.Add("X-Expected-Owner", account);
        using var network = UseTransport(token);
        token = network.Token;
        using var response = await uploads.SendAsync(request, token);
        await CheckStatus(response, token);
        return await Decode<MediaFile>(response, token);
    }
    public async Task<byte[]> Download(string id, CancellationToken token, IProgress<long>? progress = null)
    {
        // Parsing and formatting the id as "D" puts only a canonical GUID into the URL path.
        if (!Guid.TryParse(id, out var media)) { throw new ArgumentException("Неверный номер вложения."); }
        using var network = UseTransport(token);
        token = network.Token;
        using var response = await http.GetAsync($"api/v1/media/{media:D}",
            HttpCompletionOption.ResponseHeadersRead, token);
        await CheckStatus(response, token);
        const long maxAttachment = 20L * 1024 * 1024;
        // The 20 MiB limit is checked once against the declared length and again while reading, so
        // a response without Content-Length is still bounded.
        if (response.Content.Headers.ContentLength > maxAttachment) { throw new IOException("Attachment exceeds limit"); }
        await using var content = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var block = new byte[65536];
        for (int n; (n = await content.ReadAsync(block, token)) > 0;)
        {
            if (output.Length + n > maxAttachment) { throw new IOException("Attachment exceeds limit"); }
            output.Write(block, 0, n);
            // Progress is the number of bytes received so far, not a percentage, since the total
            // may be unknown.
            progress?.Report(output.Length);
        }
        return output.ToArray();
    }
    public Task<Account> ChangeAvatar(string media, CancellationToken token) => Send<Account>(HttpMethod.Put, "profile/avatar", new { media_id = media }, token);
    public Task<HistoryPage> History(string id, long before, CancellationToken token) =>
        Get<HistoryPage>("conversations/" + Esc(id) + "/messages?" + Before(before), token);
    public Task<HistoryChanges> Changes(string id, Revision from, long first, long through, CancellationToken token) =>
        Get<HistoryChanges>($"conversations/{Esc(id)}/messages/changes?after={N(from.Global)}&personal={N(from.Personal)}&visible_from={N(from.VisibleFrom)}&first={N(first)}&through={N(through)}", token);
    public Task<Message> Post(string id, SendRequest message, CancellationToken token) => Send<Message>(HttpMethod.Post, "conversations/" + Esc(id) + "/messages", message, token);
    public Task<Message> Edit(string id, Message message, string body, CancellationToken token) =>
        Send<Message>(HttpMethod.Put, "conversations/" + Esc(id) + "/messages/" + Esc(message.Id), new { body, version = message.Version }, token);
    public Task<Message> Delete(string id, Message message, CancellationToken token) =>
        Send<Message>(HttpMethod.Delete, "conversations/" + Esc(id) + "/messages/" + Esc(message.Id), new { version = message.Version }, token);
    public async Task<ClientFeatures> Features(CancellationToken token) => await Get<ClientFeatures>("client/features", token);
    public async Task<BirthdayList> Birthdays(DateOnly date, int within, CancellationToken token) => await Get<BirthdayList>(
        FormattableString.Invariant($"client/birthdays?date={date:yyyy-MM-dd}&within={within}"), token);
    public async Task SaveBirthday(BirthdayDate date, CancellationToken token) => await Send<object>(HttpMethod.Put,
        "client/birthdays", new { date }, token);
    public async Task SendBuzz(string id, CancellationToken token)
    {
        // The response is only checked for success and disposed. Its body is never decoded.
        using (await Request(HttpMethod.Post, "conversations/" + Esc(id) + "/buzz", new { }, token))
        { }
    }
    public async Task SendTyping(string id, CancellationToken token)
    {
        using (await Request(HttpMethod.Post, "conversations/" + Esc(id) + "/typing", new { }, token))
        { }
    }
    public Task MarkRead(string id, long sequence, CancellationToken token) => Send<object>(HttpMethod.Post, "conversations/" + Esc(id) + "/read", new { sequence }, token);
    public Task<SearchResults> SearchMessages(string id, string query, long before, CancellationToken token) =>
        Get<SearchResults>($"search/messages?conversation_id={Esc(id)}&q={Esc(query)}&{Before(before)}", token);
    private Task<T> Get<T>(string path, CancellationToken token) => Send<T>(HttpMethod.Get, path, null, token);
    private async Task<T> Send<T>(HttpMethod method, string path, object? body, CancellationToken token, bool allowDisconnected = false)
    {
        using var response = await Request(method, path, body, token, allowDisconnected);
        return await Decode<T>(response, token);
    }
    private async Task<HttpResponseMessage> Request(HttpMethod method, string path, object? body, CancellationToken token, bool allowDisconnected = false)
    {
        using var request = new HttpRequestMessage(method, "api/v1/" + path);
        // The Origin header is added only when there is a body, so plain GETs carry none.
        if (body is not null) { request.Headers.Add("Origin", Origin.GetLeftPart(UriPartial.Authority)); request.Content = JsonContent.Create(body, options: Json); }
        // Logout and a disconnecting EndCall pass allowDisconnected, so they still run while
        // transport is paused and cannot be cancelled by PauseTransport.
        using var network = allowDisconnected ? null : UseTransport(token);
        var response = await http.SendAsync(request, network?.Token ?? token);
        // The caller receives and disposes the response on success. On a failed status it is
        // disposed here before the ApiError propagates.
        try { await CheckStatus(response, token); return response; }
        catch { response.Dispose(); throw; }
    }
    private static async Task CheckStatus(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode) { return; }
        ErrorReply? error = null;
        // Reads an {"error": ...} body if there is one. Non-JSON bodies or unsupported content
        // types leave the code as "unexpected".
        try { error = await response.Content.ReadFromJsonAsync<ErrorReply>(Json, token); }
        catch (JsonException) { } catch (NotSupportedException) { }
        var retry = response.Headers.RetryAfter;
        // Retry-After may be a delta or a date. A date 30 s in the future becomes a 30 s delay;
        // without the header the delay is null.
        throw new ApiError(response.StatusCode, error?.Error ?? "unexpected", retry?.Delta ?? (retry?.Date is { } date ? date - DateTimeOffset.UtcNow : null));
    }
    private static readonly string UserAgent = "BelvaRen/" + DesktopUpdate.VersionText;
    /// <summary>
    /// The explicit name pins "format_v1" regardless of what the snake_case policy would produce.
    /// Calls and DesktopPresence default to false when the server omits them.
    /// </summary>
    internal sealed record ClientFeatures(bool ChatBuzz, [property: JsonPropertyName("format_v1")] bool FormatV1, bool Birthdays, bool Calls = false, bool DesktopPresence = false);
    private sealed record ChallengeReply(string Challenge);
    private sealed record ConversationState(long Unread);
    private sealed record IdReply(string Id);
    private sealed record ErrorReply(string Error);
    private static async Task<T> Decode<T>(HttpResponseMessage response, CancellationToken token) =>
        await response.Content.ReadFromJsonAsync<T>(Json, token) ?? throw new JsonException("Empty API response");
    public async Task Watch(Action connected, Action<string, string?> received, CancellationToken token,
        Func<string[]>? watched = null, Action<Dictionary<string, ProfilePresence>>? presence = null, Action<bool>? modeApplied = null)
    {
        using var network = UseTransport(token);
        token = network.Token;
        // The socket uses the site's host and port, choosing wss for HTTPS and ws otherwise.
        var url = new UriBuilder(Origin) { Scheme = Origin.Scheme == Uri.UriSchemeHttps ? "wss" : "ws", Path = "/api/v1/events" }.Uri;
        using var socket = new ClientWebSocket();
        bool initialMode = invisible;
        // The presence header is sent only when the caller handles mode confirmations. That same
        // condition enables mode commands in WatchPresence.
        if (modeApplied is not null) { socket.Options.SetRequestHeader("X-Tormebex-Presence", ModeName(initialMode)); }
        // Sharing the cookie container sends the current session cookies with the upgrade request.
        socket.Options.Cookies = cookies;
        socket.Options.SetRequestHeader("User-Agent", UserAgent);
        socket.Options.SetRequestHeader("Origin", Origin.GetLeftPart(UriPartial.Authority));
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // Only the handshake has the 10 s deadline. Reading afterwards runs until the outer
            // token, a close frame or an error ends it.
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            await socket.ConnectAsync(url, deadline.Token);
        }
        // A separate source lets the finally block stop the publisher without cancelling the
        // caller's token.
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(token);
        connected();
        var publishing = WatchPresence(socket, watched, modeApplied is not null, initialMode, connection.Token);
        try { await ReadEvents(socket, received, presence, modeApplied, token); }
        finally { connection.Cancel(); await publishing; }
    }
    private static string ModeName(bool hidden) => hidden ? "invisible" : "online";
    private async Task WatchPresence(ClientWebSocket socket, Func<string[]>? watched, bool manualPresence, bool lastMode, CancellationToken token)
    {
        // Starting empty means the first non-empty watch list is always sent, while an empty list
        // is not sent until something was watched before.
        string[] previous = [];
        try
        {
            while (!token.IsCancellationRequested)
            {
                bool mode = invisible;
                // Sends a presence.mode command only when SetInvisible changed the flag since the
                // last value sent or announced in the handshake.
                if (manualPresence && mode != lastMode)
                {
                    var command = JsonSerializer.SerializeToUtf8Bytes(new { type = "presence.mode", mode = ModeName(mode) });
                    await socket.SendAsync(command.AsMemory(), WebSocketMessageType.Text, true, token);
                    lastMode = mode;
                }
                string[] ids = watched?.Invoke() ?? [];
                if (!previous.SequenceEqual(ids))
                {
                    var command = JsonSerializer.SerializeToUtf8Bytes(new { type = "presence.watch", items = ids });
                    await socket.SendAsync(command.AsMemory(), WebSocketMessageType.Text, true, token);
                    previous = ids;
                }
                // Changes are picked up by polling once a second, so a new mode or watch list can
                // take up to a second to go out.
                await Task.Delay(TimeSpan.FromSeconds(1), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) when (error is WebSocketException or InvalidOperationException or OperationCanceledException) { socket.Abort(); }
    }
    private static async Task ReadEvents(ClientWebSocket socket, Action<string, string?> received, Action<Dictionary<string, ProfilePresence>>? presence, Action<bool>? modeApplied, CancellationToken token)
    {
        var data = new byte[8192];
        using var frame = new MemoryStream();
        while (!token.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(data.AsMemory(), token);
            if (result.MessageType == WebSocketMessageType.Close) { return; }
            // Fragments are gathered until EndOfMessage, and the total may not exceed 256 KiB. For
            // example, a third 100 KiB fragment makes 300 KiB and throws.
            if (frame.Length + result.Count > 256 * 1024) { throw new IOException("Invalid event size"); }
            frame.Write(data, 0, result.Count);
            if (result.EndOfMessage)
            {
                try
                {
                    using var document = JsonDocument.Parse(frame.ToArray());
                    var root = document.RootElement;
                    if (root.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String)
                    {
                        // When no presence handler is given, presence.changed events fall through
                        // to received like any other type.
                        if (type.GetString() == "presence.changed" && presence is not null &&
                            root.TryGetProperty("items", out var items) &&
                            items.Deserialize<Dictionary<string, ProfilePresence>>(Json) is { } changed)
                        {
                            presence(changed);
                            // The continue still runs the finally block, so the buffer is cleared
                            // before the next message.
                            continue;
                        }
                        if (type.GetString() == "presence.mode" && modeApplied is not null &&
                            root.TryGetProperty("mode", out var mode) && mode.ValueKind == JsonValueKind.String &&
                            mode.GetString() is "online" or "invisible")
                        {
                            modeApplied(mode.GetString() == "invisible");
                            continue;
                        }
                        // Every other message with a string type goes to received, with
                        // conversation_id when it is a string and null otherwise.
                        received(type.GetString()!, root.TryGetProperty("conversation_id", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null);
                    }
                }
                catch (JsonException) { }
                finally
                {
                    // Resetting length and position reuses one buffer for every message.
                    frame.SetLength(0);
                    frame.Position = 0;
                }
            }
        }
    }
    public void Dispose()
    {
        // Pausing first cancels in-flight linked requests before the clients are disposed.
        PauseTransport();
        uploads.Dispose();
        http.Dispose();
    }
    /// <summary>
    /// Web defaults make reading case-insensitive, and the snake_case policy names outgoing
    /// properties, so StartChat's peer_handle and a property such as MediaId both appear as
    /// media_id-style names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static string Esc(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// A value of zero or less adds no before parameter, which leaves the query without that
    /// cursor.
    /// </summary>
    private static string Before(long value) => value <= 0 ? "" : "before=" + N(value);
    private static string N(long value) => value.ToString(CultureInfo.InvariantCulture);
}
