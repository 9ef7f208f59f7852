// Stand-in for the Tormebex site's server (not the real service): every REST endpoint BelvaRen
// calls under /api/v1/, doing the work in memory on StubState. Errors are {"error": code}.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormebexServer;

static class Wire
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
}

public static class TormebexStub
{
    const string SessionCookie = "tormebex_session", DeviceCookie = "tormebex_browser";
    const int PageSize = 30;
    /// <summary>People search answers in small pages, as the site's own search does.</summary>
    const int SearchPageSize = 2;

    /// <summary>
    /// Builds the server on the given loopback address (port 0 picks a free one), loading the seed
    /// file, or going on with the state of an earlier run.
    /// </summary>
    internal static WebApplication Build(string url, string seedPath, StubState? earlier = null)
    {
        var state = earlier ?? StubState.Load(seedPath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var hub = new Hub(state);
        builder.Services.AddSingleton(state);
        builder.Services.AddSingleton(hub);
        var app = builder.Build();
        app.UseWebSockets();
        Routes(app, state, hub);
        Weather.Routes(app);
        return app;
    }

    static IResult Json(object? value, int status = 200) => Results.Json(value, Wire.Json, statusCode: status);
    static IResult Error(HttpStatusCode status, string code) => Json(new { error = code }, (int)status);
    static readonly IResult Unauthorized = Error(HttpStatusCode.Unauthorized, "unauthorized");
    static readonly IResult NotFound = Error(HttpStatusCode.NotFound, "not_found");
    static readonly IResult Forbidden = Error(HttpStatusCode.Forbidden, "forbidden");

    static async Task<JsonObject> Body(HttpContext context)
    {
        try { return await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? []; }
        catch (JsonException) { return []; }
    }

    static string? Text(JsonObject body, string name) => body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    static long Number(JsonObject body, string name) => body[name] is JsonValue value && value.TryGetValue<long>(out var number) ? number : 0;

    static long Before(HttpContext context, string name = "before") =>
        long.TryParse(context.Request.Query[name], out var value) ? value : 0;

    /// <summary>Pages of an ordered list; the cursor is the offset of the next page, "" at the end.</summary>
    static object Page<T>(IEnumerable<T> items, string? cursor, int size = PageSize)
    {
        var list = items.ToList();
        var start = int.TryParse(cursor, out var offset) ? Math.Clamp(offset, 0, list.Count) : 0;
        var next = start + size < list.Count ? (start + size).ToString() : null;
        return new { items = list.Skip(start).Take(size).ToArray(), next_cursor = next };
    }

    static void Routes(WebApplication app, StubState state, Hub hub)
    {
        var api = app.MapGroup("/api/v1");
        string? Me(HttpContext context)
        {
            var token = context.Request.Cookies[SessionCookie];
            lock (state.Gate)
                return token is not null && state.Sessions.TryGetValue(token, out var session) && session.Expires > DateTimeOffset.UtcNow
                    ? session.User : null;
        }
        IResult SignIn(HttpContext context, User user, bool remember)
        {
            var token = StubState.Token();
            var expires = DateTimeOffset.UtcNow.AddDays(remember ? 30 : 1);
            state.Sessions[token] = (user.Id, expires);
            var options = new CookieOptions { Path = "/", HttpOnly = true, Expires = expires, SameSite = SameSiteMode.Lax };
            context.Response.Cookies.Append(SessionCookie, token, options);
            context.Response.Cookies.Append(DeviceCookie, context.Request.Cookies[DeviceCookie] ?? StubState.Token(), options);
            return Json(state.Account(user));
        }
        // Every route but sign-in needs the session; handlers run under the state lock.
        void Get(string path, Func<HttpContext, string, IResult> handler) => api.MapGet(path, context => Run(context, handler));
        void Post(string path, Func<HttpContext, string, JsonObject, IResult> handler, string method = "POST") =>
            api.MapMethods(path, [method], async context =>
            {
                var body = await Body(context);
                await Run(context, (context, me) => handler(context, me, body));
            });
        Task Run(HttpContext context, Func<HttpContext, string, IResult> handler)
        {
            if (Me(context) is not { } me) return Unauthorized.ExecuteAsync(context);
            IResult result;
            lock (state.Gate) result = handler(context, me);
            return result.ExecuteAsync(context);
        }
        Chat? Member(HttpContext context, string me)
        {
            var id = context.Request.RouteValues["id"] as string ?? "";
            return state.Chats.TryGetValue(id, out var chat) && chat.Members.Contains(me) ? chat : null;
        }

        // Sign-in.
        api.MapPost("/auth/login", async context =>
        {
            var body = await Body(context);
            IResult result;
            lock (state.Gate)
            {
                var user = state.ByHandle(Text(body, "handle"));
                var remember = body["remember"] is JsonValue flag && flag.TryGetValue<bool>(out var value) && value;
                if (user is null || user.Password != Text(body, "password")) result = Error(HttpStatusCode.Unauthorized, "invalid_credentials");
                else if (user.Code is not null)
                {
                    var challenge = StubState.Token();
                    state.Challenges[challenge] = (user.Id, remember);
                    result = Json(new { challenge }, 202);
                }
                else result = SignIn(context, user, remember);
            }
            await result.ExecuteAsync(context);
        });
        api.MapPost("/auth/mfa/login", async context =>
        {
            var body = await Body(context);
            IResult result;
            lock (state.Gate)
            {
                var challenge = Text(body, "challenge") ?? "";
                if (!state.Challenges.TryGetValue(challenge, out var pending)) result = Error(HttpStatusCode.Unauthorized, "invalid_code");
                else if (state.Users[pending.User].Code != Text(body, "code")) result = Error(HttpStatusCode.Unauthorized, "invalid_code");
                else
                {
                    state.Challenges.Remove(challenge);
                    result = SignIn(context, state.Users[pending.User], pending.Remember);
                }
            }
            await result.ExecuteAsync(context);
        });
        Get("/auth/me", (_, me) => Json(state.Account(state.Users[me])));
        Post("/auth/logout", (context, me, _) =>
        {
            state.Sessions.Remove(context.Request.Cookies[SessionCookie] ?? "");
            return Json(new { });
        });

        // Client configuration, birthdays, news, release.
        Get("/client/features", (_, _) => Json(new { chat_buzz = true, format_v1 = true, birthdays = true, calls = true, desktop_presence = true }));
        Get("/client/birthdays", (context, me) =>
        {
            if (!DateOnly.TryParse(context.Request.Query["date"], out var today)) return Error(HttpStatusCode.BadRequest, "bad_request");
            var within = (int)Math.Clamp(Before(context, "within"), 0, 365);
            var items = state.Users.Values.Where(user => user.Id != me && state.Friends(me, user.Id))
                .Select(user => (User: user, Next: StubState.NextBirthday(user.Birthday, today)))
                .Where(item => item.Next is { } next && next.Days <= within)
                .Select(item => new { person = state.Account(item.User), days_until = item.Next!.Value.Days, age = item.Next.Value.Age })
                .ToArray();
            return Json(new { own = state.Users[me].Birthday, items });
        });
        Post("/client/birthdays", (_, me, body) =>
        {
            state.Users[me].Birthday = body["date"]?.Deserialize<BirthdayDate>(Wire.Json);
            return Json(new { });
        }, "PUT");
        Get("/client/news", (context, _) =>
        {
            if (state.News.Count == 0) return NotFound;
            var before = context.Request.Query["before"].ToString();
            var start = before.Length == 0 ? 0 : state.News.FindIndex(item => item.Id == before) + 1;
            if (start <= 0 && before.Length > 0) return NotFound;
            var page = state.News.Skip(start).Take(2).ToArray();
            var items = page.Select(item => new { id = item.Id, title = item.Item.Title, published_at = item.Item.PublishedAt, body = item.Item.Body });
            return Json(new { items, next_cursor = start + page.Length < state.News.Count ? page[^1].Id : "" });
        });
        Get("/platform/status", (_, _) => Json(new { announcement = state.Announcement }));
        Get("/client/release", (_, _) => NotFound);
        Get("/client/release/download", (_, _) => NotFound);

        // Conversations.
        Get("/conversations/page", (context, me) => Json(Page(state.Chats.Values
            .Where(chat => chat.Members.Contains(me) && (chat.Kind == "group" || chat.Posts.Count > 0))
            .OrderByDescending(chat => chat.Activity).Select(chat => state.Conversation(chat, me)), context.Request.Query["before"])));
        Get("/conversations/state", (_, me) => Json(new
        {
            unread = (long)state.Chats.Values.Count(chat => chat.Members.Contains(me) && state.Unread(chat, me) > 0),
        }));
        Get("/conversations/{id}", (context, me) => Member(context, me) is { } chat ? Json(state.Conversation(chat, me)) : NotFound);
        Post("/conversations", (_, me, body) =>
        {
            var peer = state.ByHandle(Text(body, "peer_handle"));
            if (peer is null) return NotFound;
            return Json(new { id = state.Direct(me, peer.Id).Id });
        });
        Post("/conversations/group", (_, me, body) =>
        {
            var title = Text(body, "title")?.Trim() ?? "";
            if (title.Length == 0) return Error(HttpStatusCode.BadRequest, "bad_request");
            // A repeated client id is the same group, not a second one.
            var key = (me, Text(body, "client_id") ?? "");
            if (!state.CreatedGroups.TryGetValue(key, out var id))
            {
                var chat = new Chat(Guid.NewGuid().ToString("N"), "group") { Title = title, Owner = me };
                chat.Members.Add(me);
                state.Chats[chat.Id] = chat;
                state.CreatedGroups[key] = id = chat.Id;
            }
            return Json(new { id });
        });

        // Messages.
        Get("/conversations/{id}/messages", (context, me) =>
        {
            if (Member(context, me) is not { } chat) return NotFound;
            var before = Before(context);
            var floor = chat.VisibleFrom.GetValueOrDefault(me);
            var older = chat.Posts.Where(post => post.Sequence >= floor && (before <= 0 || post.Sequence < before)).ToList();
            var page = older.TakeLast(PageSize).ToList();
            return Json(new
            {
                items = page.Select(post => state.Message(chat, post)),
                has_more = older.Count > page.Count,
                revision = new { global = chat.Global, personal = 0L, visible_from = floor },
            });
        });
        Get("/conversations/{id}/messages/changes", (context, me) =>
        {
            if (Member(context, me) is not { } chat) return NotFound;
            var after = Before(context, "after");
            if (Before(context, "visible_from") != chat.VisibleFrom.GetValueOrDefault(me) || after > chat.Global)
                return Json(new { reset = true, items = Array.Empty<object>() });
            var (first, through) = (Before(context, "first"), Before(context, "through"));
            return Json(new
            {
                reset = false,
                items = chat.Posts.Where(post => post.Sequence >= first && post.Sequence <= through && post.Changed > after)
                    .Select(post => state.Message(chat, post)),
            });
        });
        Post("/conversations/{id}/messages", (context, me, body) =>
        {
            if (Member(context, me) is not { } chat) return NotFound;
            if (!state.CanSend(chat, me)) return Error(HttpStatusCode.Forbidden, "blocked");
            var clientId = Text(body, "client_id") ?? "";
            if (clientId.Length > 0 && chat.ClientIds.TryGetValue(clientId, out var earlier)) return Json(state.Message(chat, earlier));
            var text = Text(body, "body")?.Trim() ?? "";
            var ids = body["attachment_ids"] is JsonArray array ? array.Select(item => item?.GetValue<string>() ?? "").ToArray() : [];
            var files = ids.Select(id => Guid.TryParse(id, out var guid) && state.Files.TryGetValue(guid, out var media) && media.Owner == me ? media : null).ToArray();
            if (files.Any(file => file is null) || files.Length > 6) return Error(HttpStatusCode.BadRequest, "bad_attachment");
            if (text.Length == 0 && files.Length == 0 || text.EnumerateRunes().Count() > 4000) return Error(HttpStatusCode.BadRequest, "bad_request");
            var format = body["format_v1"] is JsonArray spans && spans.Count is > 0 and <= 64
                && string.Concat(spans.Select(span => span?["text"]?.GetValue<string>())) == text
                ? JsonSerializer.SerializeToElement(spans) : (JsonElement?)null;
            var post = new Post
            {
                Id = Guid.NewGuid().ToString("N"), Sequence = chat.Last + 1, Sender = me, Body = text,
                CreatedAt = DateTimeOffset.UtcNow, ReplyTo = Number(body, "reply_to"), Files = files!, Format = format,
                Changed = chat.Global,
            };
            chat.Posts.Add(post);
            if (clientId.Length > 0) chat.ClientIds[clientId] = post;
            chat.Read[me] = post.Sequence;
            chat.Activity = post.CreatedAt;
            hub.Send(chat.Members, "message.created", chat.Id);
            return Json(state.Message(chat, post));
        });
        IResult Change(HttpContext context, string me, JsonObject body, bool delete)
        {
            if (Member(context, me) is not { } chat) return NotFound;
            var post = chat.Posts.FirstOrDefault(item => item.Id == context.Request.RouteValues["message"] as string);
            if (post is null || post.Deleted) return NotFound;
            if (post.Sender != me) return Forbidden;
            if (Number(body, "version") != post.Version) return Error(HttpStatusCode.Conflict, "stale_version");
            var text = Text(body, "body")?.Trim() ?? "";
            if (!delete && text.Length == 0) return Error(HttpStatusCode.BadRequest, "bad_request");
            if (delete) post.Deleted = true;
            else { post.Body = text; post.Format = null; }
            post.Version++;
            post.UpdatedAt = DateTimeOffset.UtcNow;
            post.Changed = ++chat.Global;
            hub.Send(chat.Members, "message.changed", chat.Id);
            return Json(state.Message(chat, post));
        }
        Post("/conversations/{id}/messages/{message}", (context, me, body) => Change(context, me, body, false), "PUT");
        Post("/conversations/{id}/messages/{message}", (context, me, body) => Change(context, me, body, true), "DELETE");
        Post("/conversations/{id}/read", (context, me, body) =>
        {
            if (Member(context, me) is not { } chat) return NotFound;
            var mark = Math.Min(Math.Max(chat.Read.GetValueOrDefault(me), Number(body, "sequence")), chat.Last);
            if (mark != chat.Read.GetValueOrDefault(me))
            {
                chat.Read[me] = mark;
                hub.Send([me], "conversation.read", chat.Id);
            }
            return Json(new { });
        });
        Post("/conversations/{id}/typing", (context, me, _) =>
        {
            if (Member(context, me) is not { } chat) return NotFound;
            hub.Send(chat.Members.Where(id => id != me), "conversation.typing", chat.Id);
            return Json(new { });
        });
        Post("/conversations/{id}/buzz", (context, me, _) =>
        {
            if (Member(context, me) is not { Kind: "direct" } chat || !state.CanSend(chat, me)) return NotFound;
            hub.Send(chat.Members.Where(id => id != me), "conversation.buzz", chat.Id);
            return Json(new { });
        });
        Get("/search/messages", (context, me) =>
        {
            if (!state.Chats.TryGetValue(context.Request.Query["conversation_id"].ToString(), out var chat) || !chat.Members.Contains(me)) return NotFound;
            var term = context.Request.Query["q"].ToString().Trim();
            var before = Before(context);
            var found = chat.Posts.Where(post => !post.Deleted && post.Sequence >= chat.VisibleFrom.GetValueOrDefault(me)
                && (before <= 0 || post.Sequence < before) && term.Length > 0
                && (post.Body ?? "").Contains(term, StringComparison.CurrentCultureIgnoreCase)).ToList();
            var page = found.TakeLast(PageSize).Reverse().ToList();
            return Json(new { items = page.Select(post => state.Message(chat, post)), has_more = found.Count > page.Count });
        });

        // Groups.
        Get("/conversations/{id}/group", (context, me) => Member(context, me) is { Kind: "group" } chat ? Json(state.Group(chat, me)) : NotFound);
        Post("/conversations/{id}/group", (context, me, body) =>
        {
            var id = context.Request.RouteValues["id"] as string ?? "";
            if (!state.Chats.TryGetValue(id, out var chat) || chat.Kind != "group") return NotFound;
            var action = Text(body, "action");
            var target = state.ByHandle(Text(body, "handle"))?.Id ?? Text(body, "member_id") ?? "";
            var owner = chat.Owner == me;
            switch (action)
            {
                case "accept" or "decline" when chat.Invited.Contains(me):
                    chat.Invited.Remove(me);
                    if (action == "accept")
                    {
                        chat.Members.Add(me);
                        chat.VisibleFrom[me] = chat.Last + 1;
                        chat.Read[me] = chat.Last;
                    }
                    break;
                case "invite" when owner && state.Users.ContainsKey(target):
                    if (chat.Members.Contains(target) || chat.Invited.Contains(target)) return Error(HttpStatusCode.Conflict, "already_member");
                    if (state.Blocked(me, target)) return Forbidden;
                    chat.Invited.Add(target);
                    chat.Inviters[target] = me;
                    break;
                case "rename" when owner && Text(body, "title")?.Trim() is { Length: > 0 } title:
                    chat.Title = title;
                    break;
                case "remove" when owner && target != me && chat.Members.Remove(target):
                    break;
                case "revoke" when owner && chat.Invited.Remove(target):
                    break;
                case "transfer" when owner && target != me && chat.Members.Contains(target):
                    chat.Owner = target;
                    break;
                case "leave" when chat.Members.Contains(me) && !owner:
                    chat.Members.Remove(me);
                    break;
                default:
                    return chat.Members.Contains(me) || chat.Invited.Contains(me) ? Forbidden : NotFound;
            }
            chat.Global++;
            hub.Send(chat.Members.Append(me).Append(target).Distinct(), "message.changed", chat.Id);
            return Json(new { detail = chat.Members.Contains(me) ? state.Group(chat, me) : null });
        });
        Get("/group-invitations", (_, me) => Json(state.Chats.Values.Where(chat => chat.Invited.Contains(me))
            .Select(chat => new { id = chat.Id, title = chat.Title, from = state.Users[chat.Inviters[me]].Nickname })));

        // Users, profile, social graph, presence privacy.
        object Profile(User user, string me) => new
        {
            id = user.Id, status = user.Status, bio = user.Bio, presence = state.Presence(me, user.Id, hub.Connected),
            nickname = user.Nickname, avatar_url = user.Avatar is { } media ? $"/api/v1/media/{media:D}" : null,
            links = Array.Empty<string>(), interests = Array.Empty<string>(), favorites = (object?)null,
            appearance = new { cover_position = 50, cover = (object?)null },
            can_message = user.Id != me && !state.Blocked(me, user.Id), restricted = false,
        };
        object Relation(string me, string other) => new { following = state.Follows.Contains((me, other)), requested = false };
        Get("/users/{handle}", (context, me) => state.ByHandle(context.Request.RouteValues["handle"] as string) is { } user ? Json(Profile(user, me)) : NotFound);
        Post("/profile", (_, me, body) =>
        {
            var status = Text(body, "status")?.Trim() ?? "";
            if (status.Length > 120) return Error(HttpStatusCode.BadRequest, "bad_request");
            state.Users[me].Status = status;
            return Json(Profile(state.Users[me], me));
        }, "PUT");
        Post("/profile/avatar", (_, me, body) =>
        {
            if (!Guid.TryParse(Text(body, "media_id"), out var id) || !state.Files.TryGetValue(id, out var media) || media.Owner != me) return NotFound;
            state.Users[me].Avatar = id;
            return Json(state.Account(state.Users[me]));
        }, "PUT");
        Get("/users/{handle}/relationship", (context, me) =>
            state.ByHandle(context.Request.RouteValues["handle"] as string) is { } user ? Json(Relation(me, user.Id)) : NotFound);
        foreach (var method in new[] { "PUT", "DELETE" })
        {
            Post("/users/{handle}/follow", (context, me, _) =>
            {
                if (state.ByHandle(context.Request.RouteValues["handle"] as string) is not { } user || user.Id == me) return NotFound;
                if (method == "PUT" && state.Blocked(me, user.Id)) return Forbidden;
                if (method == "PUT") state.Follows.Add((me, user.Id));
                else state.Follows.Remove((me, user.Id));
                hub.RefreshPresence();
                return Json(Relation(me, user.Id));
            }, method);
            Post("/users/{handle}/block", (context, me, _) =>
            {
                if (state.ByHandle(context.Request.RouteValues["handle"] as string) is not { } user || user.Id == me) return NotFound;
                if (method == "PUT")
                {
                    state.Blocks.Add((me, user.Id));
                    state.Follows.Remove((me, user.Id));
                    state.Follows.Remove((user.Id, me));
                }
                else state.Blocks.Remove((me, user.Id));
                hub.RefreshPresence();
                return Json(new { });
            }, method);
            Post("/profile/privacy/exceptions/desktop_presence/{person}", (context, me, body) =>
            {
                var person = context.Request.RouteValues["person"] as string ?? "";
                if (!state.Users.ContainsKey(person)) return NotFound;
                var current = state.Exceptions.GetValueOrDefault((me, person));
                if (Number(body, "version") != current.Version) return Error(HttpStatusCode.Conflict, "stale_version");
                if (method == "DELETE") state.Exceptions.Remove((me, person));
                else if (body["allowed"] is JsonValue allowed && allowed.TryGetValue<bool>(out var value))
                    state.Exceptions[(me, person)] = (value, current.Version + 1);
                else return Error(HttpStatusCode.BadRequest, "bad_request");
                hub.RefreshPresence();
                return Json(new { });
            }, method);
        }
        Get("/blocks", (context, me) => Json(Page(state.Blocks.Where(pair => pair.From == me)
            .Select(pair => state.Account(state.Users[pair.To])), context.Request.Query["before"])));
        Get("/users/{handle}/connections", (context, me) =>
        {
            if (state.ByHandle(context.Request.RouteValues["handle"] as string) is not { } user) return NotFound;
            var query = context.Request.Query["q"].ToString();
            return Json(Page(state.Users.Values.Where(other => other.Id != user.Id && state.Friends(user.Id, other.Id)
                    && (other.Handle.Contains(query, StringComparison.OrdinalIgnoreCase) || other.Nickname.Contains(query, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(other => other.Nickname).Select(other => state.Account(other)), context.Request.Query["before"]));
        });
        Get("/search/users", (context, me) =>
        {
            var query = context.Request.Query["q"].ToString().Trim().TrimStart('@');
            return Json(Page(state.Users.Values.Where(user => query.Length > 0 && !state.Blocks.Contains((user.Id, me))
                    && (user.Handle.Contains(query, StringComparison.OrdinalIgnoreCase) || user.Nickname.Contains(query, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(user => user.Handle).Select(user => state.Account(user)), context.Request.Query["after"], SearchPageSize));
        });
        Get("/profile/privacy/exceptions/desktop_presence", (context, me) => Json(Page(state.Exceptions
            .Where(pair => pair.Key.Owner == me)
            .Select(pair => new { user = state.Account(state.Users[pair.Key.Person]), allowed = pair.Value.Allowed, version = pair.Value.Version }),
            context.Request.Query["after"])));

        // Media.
        api.MapPost("/media", async context =>
        {
            if (Me(context) is not { } me) { await Unauthorized.ExecuteAsync(context); return; }
            if (context.Request.Headers["X-Expected-Owner"] != me) { await Forbidden.ExecuteAsync(context); return; }
            var kind = context.Request.Query["kind"].ToString();
            var form = await context.Request.ReadFormAsync();
            if (kind is not ("file" or "post" or "avatar") || form.Files["file"] is not { } upload) { await Error(HttpStatusCode.BadRequest, "bad_request").ExecuteAsync(context); return; }
            if (upload.Length > (kind == "file" ? 2 : 20) * 1024 * 1024) { await Error(HttpStatusCode.RequestEntityTooLarge, "too_large").ExecuteAsync(context); return; }
            using var buffer = new MemoryStream();
            await upload.CopyToAsync(buffer);
            var data = buffer.ToArray();
            var (width, height) = StubState.ImageSize(data);
            if (kind != "file" && width * height == 0) { await Error(HttpStatusCode.BadRequest, "not_an_image").ExecuteAsync(context); return; }
            var media = new Media(Guid.NewGuid(), me, Path.GetFileName(upload.FileName), kind, data, width, height);
            lock (state.Gate) state.Files[media.Id] = media;
            await Json(StubState.MediaFile(media)).ExecuteAsync(context);
        });
        api.MapGet("/media/{id:guid}", (HttpContext context, Guid id) =>
        {
            if (Me(context) is null) return Unauthorized;
            lock (state.Gate) return state.Files.TryGetValue(id, out var media) ? Results.Bytes(media.Data, "application/octet-stream") : NotFound;
        });

        // Calls.
        Get("/client/calls", (_, me) => Json(new { call = state.Calls.Values.FirstOrDefault(call => call.People.Contains(me)) is { } call ? state.CallState(call, me) : null }));
        Post("/client/calls/{id}", (context, me, body) =>
        {
            if (Member(context, me) is not { Kind: "direct" or "group" } chat || !state.CanSend(chat, me)) return NotFound;
            if (state.Calls.Values.Any(call => call.People.Intersect(chat.Members).Any())) return Error(HttpStatusCode.Conflict, "call_busy");
            var call = new Call
            {
                Id = Guid.NewGuid().ToString("N"), Chat = chat.Id, Caller = me, People = [.. chat.Members],
                Video = body["video"] is JsonValue video && video.TryGetValue<bool>(out var value) && value, Group = chat.Kind == "group",
            };
            state.Calls[call.Id] = call;
            hub.Send(call.People, "call.changed", chat.Id);
            return Json(state.CallState(call, me));
        });
        Call? Joined(HttpContext context, string me) =>
            state.Calls.TryGetValue(context.Request.RouteValues["id"] as string ?? "", out var call) && call.People.Contains(me) ? call : null;
        Post("/client/calls/{id}/accept", (context, me, _) =>
        {
            if (Joined(context, me) is not { } call || call.Caller == me) return NotFound;
            call.Accepted.Add(me);
            hub.Send(call.People, "call.changed", call.Chat);
            return Json(state.CallState(call, me));
        });
        Post("/client/calls/{id}/join", (context, me, _) =>
        {
            if (Joined(context, me) is not { } call || !call.AcceptedBy(me)) return NotFound;
            const string base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            return Json(new
            {
                url = $"ws://{context.Request.Host}/", token = StubState.Token(),
                media_key = string.Concat(System.Security.Cryptography.RandomNumberGenerator.GetItems<char>(base32, 52)),
                identity = me, key_index = call.KeyIndex,
            });
        });
        Post("/client/calls/{id}/end", (context, me, _) =>
        {
            if (Joined(context, me) is not { } call) return NotFound;
            string[] people = [.. call.People];
            // Only the sender leaves; the call ends for everyone when the caller ends it before anyone
            // answered, or when fewer than two members remain.
            call.People.Remove(me);
            if (me == call.Caller && call.Accepted.Count == 0 || call.People.Count < 2) state.Calls.Remove(call.Id);
            hub.Send(people, "call.changed", call.Chat);
            return Json(new { });
        });

        // The event socket.
        api.Map("/events", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            if (Me(context) is not { } me) { await Unauthorized.ExecuteAsync(context); return; }
            var mode = context.Request.Headers["X-Tormebex-Presence"].ToString();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await hub.Run(me, socket, mode is "online" or "invisible" ? mode : null);
        });
    }
}
