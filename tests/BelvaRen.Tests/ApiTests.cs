/*
 * Drives BelvaRen's TormebexApi client against a fresh server per test; each server is started by
 * Site.Start and disposed at the end of its test through await using. The tests cover password
 * sign-in with and without the code step, server errors surfacing as ApiError, posting with
 * client-id deduplication, edits and the change feed, the event socket with presence, and the call
 * lifecycle for two people and for a group. Each TormebexApi instance holds its own session. Two
 * clients in one test therefore act as two separate users.
 */
using System.Net;
using BelvaRen;

namespace BelvaRen.Tests;

/// <summary>BelvaRen's own TormebexApi against the server stand-in.</summary>
public class ApiTests
{
    /// <summary>
    /// One non-cancelling token for the plain API calls; tests that must stop a socket make their
    /// own CancellationTokenSource.
    /// </summary>
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task SignInWithPasswordAndWithTheCodeStep()
    {
        await using var site = await Site.Start();
        using var api = new TormebexApi(site.Url);
        // alice has no code step, so Login returns the account and no challenge, and the same
        // client is signed in at once for CurrentAccount.
        var step = await api.Login("alice", "alice-pass", None);
        Assert.Equal(("alice", null), (step.Account?.Handle, step.Challenge));
        Assert.Equal("alice", (await api.CurrentAccount(None)).Handle);

        // A second client, so carol's login leaves alice's session on api untouched.
        using var second = new TormebexApi(site.Url);
        // carol's login stops at the code step: it returns a challenge and no account, and only
        // VerifyCode completes the sign-in.
        var challenge = await second.Login("carol", "carol-pass", None);
        Assert.Null(challenge.Account);
        Assert.NotNull(challenge.Challenge);
        // A wrong code throws ApiError carrying the user-facing hint. The challenge stays usable,
        // as the later VerifyCode with the right code on the same challenge still returns carol.
        var wrong = await Assert.ThrowsAsync<ApiError>(() => second.VerifyCode(challenge.Challenge!, "000000", None));
        Assert.Equal("Неверный код.", wrong.Hint);
        Assert.Equal("carol", (await second.VerifyCode(challenge.Challenge!, "246810", None)).Handle);
    }

    [Fact]
    public async Task AWrongPasswordIsAnApiErrorWithItsHint()
    {
        await using var site = await Site.Start();
        using var api = new TormebexApi(site.Url);
        var error = await Assert.ThrowsAsync<ApiError>(() => api.Login("alice", "nope", None));
        // The server's error code arrives as ApiError.Message, and its user-facing text arrives as
        // Hint, next to the HTTP status.
        Assert.Equal((HttpStatusCode.Unauthorized, "invalid_credentials", "Неверный логин или пароль."), (error.Status, error.Message, error.Hint));
        // Without a session every call is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApiError>(() => api.CurrentAccount(None))).Status);
    }

    [Fact]
    public async Task APostedMessageIsReadBackByTheOtherAccountWithItsRevision()
    {
        await using var site = await Site.Start();
        using var alice = await site.SignIn("alice");
        using var bob = await site.SignIn("bob");
        var chat = await alice.StartChat("bob", None);
        // The span texts "Привет, " and "Боб" join to exactly the body "Привет, Боб".
        var spans = new FormatSpan[] { new("Привет, ", Bold: true), new("Боб", Color: "red") };
        // The request echoes the peer id and the VisibleFrom value that StartChat returned.
        var sent = await alice.Post(chat.Id, new SendRequest("Привет, Боб", "client-1", chat.Peer.Id, chat.VisibleFrom, 0, null, spans), None);
        // The same client id is the same message, not a second one.
        var again = await alice.Post(chat.Id, new SendRequest("Привет, Боб", "client-1", chat.Peer.Id, chat.VisibleFrom, 0, null, spans), None);
        Assert.Equal(sent.Id, again.Id);

        var seen = await bob.Chat(chat.Id, None);
        // After one message, bob's side shows one unread message, last sequence 1, and read
        // sequence 0.
        Assert.Equal((1L, 1L, 0L), (seen.Unread, seen.LastMessageSequence, seen.LastReadSequence));
        var page = await bob.History(chat.Id, 0, None);
        var message = Assert.Single(page.Items);
        Assert.Equal(("Привет, Боб", "Алиса Петрова"), (message.Body, message.SenderNickname));
        Assert.Equal(spans, message.FormatV1);
        Assert.True(MessageFormat.Matches(message.Body, message.FormatV1));
        // This revision is kept as the starting point for the Changes call after the edit.
        Assert.NotNull(page.Revision);

        // An edit moves the revision, and the change feed hands back the new version.
        var edited = await alice.Edit(chat.Id, sent, "Привет!", None);
        var latest = await bob.History(chat.Id, 0, None);
        Assert.NotEqual(page.Revision, latest.Revision);
        // Read from the pre-edit revision, the feed holds only the edited message, at the version
        // that Edit returned.
        var changes = await bob.Changes(chat.Id, page.Revision!, 1, 1, None);
        Assert.Equal(edited.Version, Assert.Single(changes.Items).Version);
        // MarkRead up to 1, the last sequence seen above, leaves bob with no unread conversations.
        await bob.MarkRead(chat.Id, 1, None);
        Assert.Equal(0, await bob.UnreadConversations(None));
    }

    [Fact]
    public async Task TheSocketDeliversEventsAndPresence()
    {
        await using var site = await Site.Start();
        using var alice = await site.SignIn("alice");
        using var bob = await site.SignIn("bob");
        var chat = await alice.StartChat("bob", None);
        // Presence maps are keyed by the person id from alice's profile, not by her handle.
        var alicePerson = (await bob.Profile("alice", None)).Id;
        var events = new List<(string Type, string? Id)>();
        var presence = new List<Dictionary<string, ProfilePresence>>();
        // Limits bob's socket to 20 seconds so a stuck wait cannot hold the run; stop.Cancel ends
        // it earlier.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The lists are locked because the socket callbacks add to them while the Ux.Until checks
        // read them. The third callback supplies the person ids, here only alice's.
        var watching = await Site.Connect(bob, stop.Token, (type, id) => { lock (events) events.Add((type, id)); },
            () => [alicePerson], items => { lock (presence) presence.Add(items); });
        using var aliceStop = new CancellationTokenSource();
        // alice's own socket makes her show online, and cancelling aliceStop later closes it.
        var aliceWatch = await Site.Connect(alice, aliceStop.Token);
        await alice.Post(chat.Id, new SendRequest("Эй", "c-2", "", 0, 0, null, null), None);
        await alice.SendTyping(chat.Id, None);
        await Ux.Until(() => { lock (events) return events.Contains(("message.created", chat.Id)) && events.Contains(("conversation.typing", chat.Id)); }, what: "events");
        await Ux.Until(() => { lock (presence) return presence.Any(map => map.GetValueOrDefault(alicePerson) is { Visible: true, Online: true }); }, what: "presence");
        aliceStop.Cancel();
        // Only the newest presence map is checked, since earlier maps still show alice online.
        await Ux.Until(() => { lock (presence) return presence[^1].GetValueOrDefault(alicePerson) is { Visible: true, Online: false }; }, what: "offline");
        stop.Cancel();
        // Both socket tasks are awaited so they finish before the site is disposed.
        await Task.WhenAll(watching, aliceWatch);
    }

    [Fact]
    public async Task ACallGoesFromStartToEndAndASecondCallIsBusy()
    {
        await using var site = await Site.Start();
        using var alice = await site.SignIn("alice");
        using var bob = await site.SignIn("bob");
        using var carol = await site.SignIn("carol");
        var chat = await alice.StartChat("bob", None);
        var placed = await alice.StartCall(chat.Id, false, None);
        // The caller's own view is neither incoming nor accepted.
        Assert.False(placed.Incoming || placed.Accepted);
        var ringing = (await bob.ReadCall(None))!.Call;
        // bob sees the same call id, marked incoming.
        Assert.Equal((placed.Id, true), (ringing.Id, ringing.Incoming));
        var accepted = await bob.AcceptCall(ringing.Id, None);
        Assert.True(accepted.Accepted);
        var access = await bob.JoinCall(ringing.Id, None);
        // The access passes NativeCallMedia's checks; only the Windows worker itself is missing here.
        Assert.Throws<System.ComponentModel.Win32Exception>(() => new NativeCallMedia(access, true, true, _ => { }));
        // Changing only the key to "short" gives InvalidOperationException instead, so the key is
        // among the checks made before the worker.
        Assert.Throws<InvalidOperationException>(() => new NativeCallMedia(access with { MediaKey = "short" }, true, true, _ => { }));
        var busy = await carol.StartChat("alice", None);
        // alice is still in a call with bob, so carol's call to her is refused with the
        // "call_busy" code.
        Assert.Equal("call_busy", (await Assert.ThrowsAsync<ApiError>(() => carol.StartCall(busy.Id, false, None))).Message);
        await alice.EndCall(placed.Id, None);
        // After alice hangs up, ReadCall for bob still returns a result, but its Call is null.
        Assert.Null((await bob.ReadCall(None))!.Call);

        // In a group each member answers for itself, and one member's hang-up ends only its part.
        var group = await alice.CreateGroup("Созвон", None);
        // Each member is invited and accepts before the group call starts.
        foreach (var (member, handle) in new[] { (bob, "bob"), (carol, "carol") })
        {
            await alice.Invite(group.Id, handle, None);
            await member.ChangeGroup(group.Id, new("accept"), None);
        }
        var call = await alice.StartCall(group.Id, false, None);
        await bob.AcceptCall(call.Id, None);
        // bob's answer makes the call accepted from the caller's side, while carol's own entry
        // stays unanswered.
        Assert.Equal((true, false), ((await alice.ReadCall(None))!.Call!.Accepted, (await carol.ReadCall(None))!.Call!.Accepted));
        // carol has not accepted, so joining returns 404 instead of media access.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await Assert.ThrowsAsync<ApiError>(() => carol.JoinCall(call.Id, None))).Status);
        await carol.EndCall(call.Id, None);
        Assert.Null((await carol.ReadCall(None))!.Call);
        // carol's hang-up leaves the call running between alice and bob.
        Assert.True((await bob.ReadCall(None))!.Call!.Accepted);
        await bob.EndCall(call.Id, None);
        // With carol gone, bob's hang-up ends the call for alice as well.
        Assert.Null((await alice.ReadCall(None))!.Call);
        // The caller's hang-up before anyone answered ends the call for every member.
        call = await alice.StartCall(group.Id, false, None);
        await alice.EndCall(call.Id, None);
        Assert.Null((await bob.ReadCall(None))!.Call);
    }
}
