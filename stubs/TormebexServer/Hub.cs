// Stand-in for the Tormebex site's server (not the real service): the event socket at
// /api/v1/events. It carries presence snapshots for each connection's watch list and the
// message, conversation and call events that tell a client what to read again.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TormebexServer;

sealed class Hub(StubState state)
{
    sealed class Connection(string user, WebSocket socket)
    {
        public string User { get; } = user;
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim Sending { get; } = new(1, 1);
        public string[] Watch { get; set; } = [];
        public string LastPresence { get; set; } = "";
    }

    readonly List<Connection> connections = [];

    public bool Connected(string user)
    {
        lock (connections) return connections.Any(item => item.User == user);
    }

    /// <summary>Sends an event to every open socket of the given accounts.</summary>
    public void Send(IEnumerable<string> users, string type, string? conversation = null)
    {
        var targets = users.ToHashSet();
        var json = JsonSerializer.Serialize(new { type, conversation_id = conversation });
        Connection[] open;
        lock (connections) open = [.. connections.Where(item => targets.Contains(item.User))];
        foreach (var connection in open) _ = Write(connection, json);
    }

    /// <summary>Sends each socket a presence snapshot of its watch list when it differs from the last one sent.</summary>
    public void RefreshPresence()
    {
        Connection[] open;
        lock (connections) open = [.. connections];
        foreach (var connection in open)
        {
            string json;
            lock (state.Gate)
                json = JsonSerializer.Serialize(new
                {
                    type = "presence.changed",
                    items = connection.Watch.Where(state.Users.ContainsKey)
                        .ToDictionary(id => id, id => state.Presence(connection.User, id, Connected)),
                }, Wire.Json);
            if (json == connection.LastPresence) continue;
            connection.LastPresence = json;
            _ = Write(connection, json);
        }
    }

    public async Task Run(string user, WebSocket socket, string? mode)
    {
        var connection = new Connection(user, socket);
        lock (state.Gate) if (mode is "online" or "invisible") state.Users[user].Invisible = mode == "invisible";
        lock (connections) connections.Add(connection);
        if (mode is not null) await Write(connection, JsonSerializer.Serialize(new { type = "presence.mode", mode }));
        RefreshPresence();
        var buffer = new byte[16384];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var frame = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    frame.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                Command(connection, frame.ToArray());
            }
        }
        catch (WebSocketException) { }
        finally
        {
            lock (connections) connections.Remove(connection);
            // A participant whose last socket went away leaves the call, which then ends.
            if (!Connected(user))
            {
                List<Call> ended;
                lock (state.Gate)
                {
                    ended = [.. state.Calls.Values.Where(call => call.People.Contains(user))];
                    foreach (var call in ended) state.Calls.Remove(call.Id);
                }
                foreach (var call in ended) Send(call.People, "call.changed", call.Chat);
            }
            RefreshPresence();
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch (WebSocketException) { }
        }
    }

    void Command(Connection connection, byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "presence.watch":
                    connection.Watch = [.. root.GetProperty("items").EnumerateArray().Select(item => item.GetString() ?? "")];
                    connection.LastPresence = "";
                    break;
                case "presence.mode" when root.GetProperty("mode").GetString() is "online" or "invisible":
                    var mode = root.GetProperty("mode").GetString()!;
                    lock (state.Gate) state.Users[connection.User].Invisible = mode == "invisible";
                    Connection[] own;
                    lock (connections) own = [.. connections.Where(item => item.User == connection.User)];
                    foreach (var item in own) _ = Write(item, JsonSerializer.Serialize(new { type = "presence.mode", mode }));
                    break;
            }
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { }
        RefreshPresence();
    }

    static async Task Write(Connection connection, string json)
    {
        await connection.Sending.WaitAsync();
        try
        {
            if (connection.Socket.State == WebSocketState.Open)
                await connection.Socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { }
        finally { connection.Sending.Release(); }
    }
}
