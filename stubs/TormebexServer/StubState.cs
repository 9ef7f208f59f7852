// Stand-in for the Tormebex site's server (not the real service): the whole site kept in memory,
// loaded from seed.json. One lock guards every change; events go out over the sockets in Hub.
using System.Security.Cryptography;
using System.Text.Json;

namespace TormebexServer;

sealed record BirthdayDate(int Day, int Month, int? Year);

sealed record SeedAccount(string Handle, string Nickname, string Password, string? Code, string? Status, string? Bio, BirthdayDate? Birthday);
sealed record SeedNews(string Title, DateTimeOffset PublishedAt, string Body);
sealed record Seed(SeedAccount[] Accounts, string[][] Follows, SeedNews[] News, string? Announcement);

sealed class User(string id, SeedAccount seed)
{
    public string Id { get; } = id;
    public string Handle { get; } = seed.Handle;
    public string Nickname { get; } = seed.Nickname;
    public string Password { get; } = seed.Password;
    public string? Code { get; } = seed.Code;
    public string Status { get; set; } = seed.Status ?? "";
    public string Bio { get; } = seed.Bio ?? "";
    public BirthdayDate? Birthday { get; set; } = seed.Birthday;
    public Guid? Avatar { get; set; }
    public bool Invisible { get; set; }
}

sealed class Chat(string id, string kind)
{
    public string Id { get; } = id;
    public string Kind { get; } = kind; // direct, group or self
    public List<string> Members { get; } = [];
    public List<string> Invited { get; } = [];
    public Dictionary<string, string> Inviters { get; } = [];
    public string Title { get; set; } = "";
    public string Owner { get; set; } = "";
    public List<Post> Posts { get; } = [];
    public Dictionary<string, long> Read { get; } = [];
    public Dictionary<string, long> VisibleFrom { get; } = [];
    public Dictionary<string, Post> ClientIds { get; } = [];
    public long Global { get; set; }
    public DateTimeOffset Activity { get; set; } = DateTimeOffset.UtcNow;
    public long Last => Posts.Count == 0 ? 0 : Posts[^1].Sequence;
}

sealed class Post
{
    public required string Id { get; init; }
    public required long Sequence { get; init; }
    public required string Sender { get; init; }
    public string? Body { get; set; }
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public long Version { get; set; } = 1;
    public bool Deleted { get; set; }
    public long ReplyTo { get; init; }
    public Media[] Files { get; init; } = [];
    public JsonElement? Format { get; set; }
    public long Changed { get; set; }
}

sealed record Media(Guid Id, string Owner, string Name, string Kind, byte[] Data, int Width, int Height);

sealed class Call
{
    public required string Id { get; init; }
    public required string Chat { get; init; }
    public required string Caller { get; init; }
    public required List<string> People { get; init; }
    public required bool Video { get; init; }
    public required bool Group { get; init; }
    /// <summary>The members who have answered.</summary>
    public HashSet<string> Accepted { get; } = [];
    public int KeyIndex { get; set; }

    /// <summary>The caller's view reads accepted once anyone has answered; each other member's once that member has.</summary>
    public bool AcceptedBy(string viewer) => viewer == Caller ? Accepted.Count > 0 : Accepted.Contains(viewer);
}

sealed class StubState
{
    public readonly object Gate = new();
    public Dictionary<string, User> Users { get; } = [];
    public HashSet<(string From, string To)> Follows { get; } = [];
    public HashSet<(string From, string To)> Blocks { get; } = [];
    public Dictionary<string, (string User, DateTimeOffset Expires)> Sessions { get; } = [];
    public Dictionary<string, (string User, bool Remember)> Challenges { get; } = [];
    public Dictionary<string, Chat> Chats { get; } = [];
    /// <summary>Groups by the creator and the client id they were asked for with.</summary>
    public Dictionary<(string User, string ClientId), string> CreatedGroups { get; } = [];
    public Dictionary<Guid, Media> Files { get; } = [];
    public Dictionary<(string Owner, string Person), (bool Allowed, long Version)> Exceptions { get; } = [];
    public Dictionary<string, Call> Calls { get; } = [];
    public List<(string Id, SeedNews Item)> News { get; } = [];
    public string? Announcement { get; set; }

    public StubState(Seed seed)
    {
        foreach (var account in seed.Accounts)
        {
            // The id comes from the handle, so the same seed gives the same ids at every start.
            var user = new User(new Guid(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(account.Handle.ToLowerInvariant()))).ToString("D"), account);
            Users[user.Id] = user;
        }
        foreach (var pair in seed.Follows)
            if (ByHandle(pair[0]) is { } from && ByHandle(pair[1]) is { } to) Follows.Add((from.Id, to.Id));
        foreach (var item in seed.News.OrderByDescending(item => item.PublishedAt))
            News.Add((Guid.NewGuid().ToString("N"), item));
        Announcement = seed.Announcement;
    }

    public static StubState Load(string path) =>
        new(JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), Wire.Json) ?? throw new InvalidDataException(path));

    public User? ByHandle(string? handle) =>
        Users.Values.FirstOrDefault(user => string.Equals(user.Handle, handle?.TrimStart('@'), StringComparison.OrdinalIgnoreCase));

    public static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public bool Friends(string a, string b) => Follows.Contains((a, b)) && Follows.Contains((b, a));
    public bool Blocked(string a, string b) => Blocks.Contains((a, b)) || Blocks.Contains((b, a));

    public object Account(User user) => new
    {
        id = user.Id, handle = user.Handle, nickname = user.Nickname,
        avatar_url = user.Avatar is { } media ? $"/api/v1/media/{media:D}" : "",
    };

    /// <summary>
    /// Whether a viewer sees someone's presence: mutual friends do, unless blocked; the owner's
    /// exception for that viewer overrides both ways, and invisible mode hides all but allowed ones.
    /// </summary>
    public object Presence(string viewer, string person, Func<string, bool> connected)
    {
        if (viewer == person) return new { visible = true, online = (bool?)connected(person), last_seen = (string?)null };
        var rule = Exceptions.TryGetValue((person, viewer), out var found) ? found.Allowed : (bool?)null;
        var visible = rule ?? (Friends(viewer, person) && !Blocked(viewer, person));
        if (!visible) return new { visible = false, online = (bool?)null, last_seen = (string?)null };
        var online = connected(person) && (!Users[person].Invisible || rule == true);
        return new { visible = true, online = (bool?)online, last_seen = (string?)null };
    }

    public Chat Direct(string a, string b)
    {
        var chat = Chats.Values.FirstOrDefault(item => item.Kind == (a == b ? "self" : "direct")
            && item.Members.Contains(a) && item.Members.Contains(b));
        if (chat is not null) return chat;
        chat = new Chat(Guid.NewGuid().ToString("N"), a == b ? "self" : "direct");
        chat.Members.AddRange(a == b ? [a] : [a, b]);
        Chats[chat.Id] = chat;
        return chat;
    }

    public bool CanSend(Chat chat, string user) => chat.Members.Contains(user)
        && (chat.Kind != "direct" || !Blocked(chat.Members[0], chat.Members[1]));

    public long Unread(Chat chat, string user)
    {
        var mark = chat.Read.GetValueOrDefault(user);
        return chat.Posts.Count(post => post.Sequence > mark && post.Sender != user && !post.Deleted
            && post.Sequence >= chat.VisibleFrom.GetValueOrDefault(user));
    }

    public object Conversation(Chat chat, string viewer)
    {
        var peer = chat.Kind == "direct" ? Users[chat.Members.First(id => id != viewer)] : chat.Kind == "self" ? Users[viewer] : null;
        var last = chat.Posts.LastOrDefault(post => post.Sequence >= chat.VisibleFrom.GetValueOrDefault(viewer));
        var unread = Unread(chat, viewer);
        return new
        {
            id = chat.Id,
            peer = peer is null ? null : Account(peer),
            group = chat.Kind == "group" ? new { title = chat.Title } : null,
            self = chat.Kind == "self",
            can_send = CanSend(chat, viewer),
            visible_from = chat.VisibleFrom.GetValueOrDefault(viewer),
            last_message = last is null ? "" : last.Deleted ? "Сообщение удалено" : last.Body is { Length: > 0 } body ? body : "Вложение",
            unread,
            last_read_sequence = chat.Read.GetValueOrDefault(viewer),
            last_message_sequence = chat.Last,
            blocked_by_me = chat.Kind == "direct" && Blocks.Contains((viewer, chat.Members.First(id => id != viewer))),
        };
    }

    public object Message(Chat chat, Post post)
    {
        var quoted = post.ReplyTo > 0 ? chat.Posts.FirstOrDefault(item => item.Sequence == post.ReplyTo) : null;
        var files = post.Deleted ? [] : post.Files.Select(MediaFile).ToArray();
        return new
        {
            id = post.Id, sequence = post.Sequence, sender_id = post.Sender,
            sender_nickname = Users.TryGetValue(post.Sender, out var sender) ? sender.Nickname : "",
            body = post.Deleted ? null : post.Body,
            created_at = post.CreatedAt, updated_at = post.UpdatedAt, version = post.Version,
            hidden = false, deleted = post.Deleted,
            reply_to = quoted is null || post.Deleted ? null : new
            {
                sequence = quoted.Sequence, sender_nickname = Users[quoted.Sender].Nickname,
                body = quoted.Deleted ? "" : quoted.Body ?? "",
            },
            attachment = files.FirstOrDefault(),
            attachments = files,
            format_v1 = post.Deleted ? null : post.Format,
        };
    }

    public static object MediaFile(Media media) => new
    {
        id = media.Id.ToString("D"), name = media.Name, kind = media.Kind, size = (long)media.Data.Length,
        width = media.Width, height = media.Height,
    };

    public object Group(Chat chat, string viewer) => new
    {
        title = chat.Title, owner_id = chat.Owner,
        members = chat.Members.Select(id => Account(Users[id])).ToArray(),
        invited = (viewer == chat.Owner ? chat.Invited : []).Select(id => Account(Users[id])).ToArray(),
    };

    public object CallState(Call call, string viewer) => new
    {
        id = call.Id, conversation = call.Chat, incoming = viewer != call.Caller, video = call.Video,
        accepted = call.AcceptedBy(viewer), group = call.Group, people = call.People.ToArray(), key_index = call.KeyIndex,
    };

    /// <summary>Days from the date to the next birthday, and the age then reached when the year is known.</summary>
    public static (int Days, int? Age)? NextBirthday(BirthdayDate? birthday, DateOnly today)
    {
        if (birthday is null) return null;
        for (var year = today.Year; year <= today.Year + 1; year++)
        {
            var day = Math.Min(birthday.Day, DateTime.DaysInMonth(year, birthday.Month));
            var next = new DateOnly(year, birthday.Month, day);
            if (next >= today) return (next.DayNumber - today.DayNumber, birthday.Year is { } born ? year - born : null);
        }
        return null;
    }

    /// <summary>Width and height from the headers of PNG, GIF, BMP and JPEG files; (0, 0) for anything else.</summary>
    public static (int Width, int Height) ImageSize(byte[] data)
    {
        if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            return (ReadBig(data, 16), ReadBig(data, 20));
        if (data.Length > 10 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F')
            return (data[6] | data[7] << 8, data[8] | data[9] << 8);
        if (data.Length > 26 && data[0] == 'B' && data[1] == 'M')
            return (BitConverter.ToInt32(data, 18), Math.Abs(BitConverter.ToInt32(data, 22)));
        if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
        {
            for (var i = 2; i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) { i++; continue; }
                var marker = data[i + 1];
                var length = data[i + 2] << 8 | data[i + 3];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return (data[i + 7] << 8 | data[i + 8], data[i + 5] << 8 | data[i + 6]);
                i += 2 + length;
            }
        }
        return (0, 0);
    }

    static int ReadBig(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
}
