/*
 * Runs call media in a helper process and talks to it over redirected standard streams. The
 * constructor checks the call data, starts the process and starts Write, which sends a six-line
 * handshake and then forwards queued commands one line at a time. Output lines are passed to the
 * UI thread: two fixed lines raise the audio events, and all others go to the status callback.
 * Close ends the session and completes the channel, so Write sends leave, waits for exit and
 * disposes the process; Completion tracks that task.
 */
using Avalonia.Threading;
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;

namespace BelvaRen;

internal sealed class NativeCallMedia
{
    private static readonly string WorkerDirectory =
        Path.Combine(AppContext.BaseDirectory, "NativeCall");
    private static readonly string PathToWorker =
        Path.Combine(WorkerDirectory, "LostikCallMedia.exe");
    /// <summary>
    /// True only on Windows when the helper executable and both libraries beside it exist.
    /// </summary>
    public static bool IsAvailable => OperatingSystem.IsWindows() &&
        File.Exists(PathToWorker) &&
        File.Exists(Path.Combine(WorkerDirectory, "livekit.dll")) &&
        File.Exists(Path.Combine(WorkerDirectory, "livekit_ffi.dll"));

    private readonly Process worker;
    /// <summary>
    /// Holds at most 32 pending commands. TryWrite callers drop a command when the channel is full
    /// or completed, while WriteControl waits for room.
    /// </summary>
    private readonly Channel<string> commands = Channel.CreateBounded<string>(32);
    private readonly Action<string> onStatus;

    /// <summary>
    /// Set to 1 once by Close. Output callbacks and the writer loop read it, so nothing more is
    /// delivered or sent after the session ends.
    /// </summary>
    private int ended;

    public event Action? AudioReceived;
    public event Action? ShareAudioReceived;

    public Task Completion { get; }
    public CallVideoFrames? Frames { get; }
    public NativeCallMedia(CallAccess access, bool noise, bool micEnabled, Action<string> onStatus)
    {
        this.onStatus = onStatus;
        var server = new Uri(access.Url);
        // Accepts only a bare wss endpoint, or ws on a loopback host, with no user info, path,
        // query or fragment. The token must be at most 8192 characters with no line breaks,
        // because each handshake field travels as one line.
        if ((server.Scheme != "wss" && (server.Scheme != "ws" || !server.IsLoopback)) ||
            server.UserInfo.Length != 0 || server.AbsolutePath != "/" ||
            server.Query.Length != 0 || server.Fragment.Length != 0 ||
            access.Token.Length > 8_192 || access.Token.Contains('\n') ||
            access.Token.Contains('\r') || !ValidKey(access.MediaKey) ||
            access.KeyIndex is < 0 or > 254)
        {
            throw new InvalidOperationException("Сервер вернул неверные данные звонка.");
        }
        worker = new Process
        {
            StartInfo = new ProcessStartInfo(PathToWorker)
            {
                WorkingDirectory = WorkerDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            },
            EnableRaisingEvents = true
        };
        worker.OutputDataReceived += (_, e) =>
        {
            // Empty lines and lines longer than 310 characters are discarded before reaching the
            // UI thread.
            if (e.Data is not { Length: > 0 and <= 310 } line) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (Volatile.Read(in ended) != 0) return;
                if (line == "audio-received") AudioReceived?.Invoke();
                else if (line == "share-audio-received") ShareAudioReceived?.Invoke();
                else onStatus(line);
            });
        };
        worker.ErrorDataReceived += (_, _) => { };
        // Completing the channel ends Write's forwarding loop. "disconnected" is reported only if
        // Close has not already ended the session.
        worker.Exited += (_, _) =>
        {
            commands.Writer.TryComplete();
            Dispatcher.UIThread.Post(() =>
            {
                if (Volatile.Read(in ended) == 0) onStatus("disconnected");
            });
        };
        try
        {
            if (OperatingSystem.IsWindows()) Frames = new CallVideoFrames();
            if (!worker.Start()) throw new InvalidOperationException("Не удалось запустить звук звонка.");
            worker.BeginOutputReadLine();
            worker.BeginErrorReadLine();
        }
        catch
        {
            // Write never runs on a failed start, so the frames object and the process are
            // released here.
            Frames?.Dispose();
            worker.Dispose();
            throw;
        }
        // The handshake order is fixed: URL, token, media key, noise flag, mic flag, then the
        // frames name, or "-" when there is none.
        Completion = Write([
            server.AbsoluteUri,
            access.Token,
            access.MediaKey,
            noise ? "1" : "0",
            micEnabled ? "1" : "0",
            Frames?.Name ?? "-"]);
    }

    public void Mic(bool enabled)
        => WriteControl(enabled ? "mic on" : "mic off");

    public void Volume(int value) =>
        commands.Writer.TryWrite(FormattableString.Invariant($"volume {Math.Clamp(value, 0, 100)}"));

    public void EnumerateCameras() =>
        commands.Writer.TryWrite("cameras");

    public void Camera(string? id)
    {
        // Camera ids must be exactly 16 hex digits; any other id is ignored without sending
        // anything.
        if (id is not null && (id.Length != 16 || !id.All(Uri.IsHexDigit))) return;
        WriteControl(id is null ? "camera off" : "camera " + id);
    }

    public void ViewPeer(string? id, bool screen = false)
    {
        // The id must be a hyphenated GUID. A null id sends "view -", and the screen flag applies
        // only when an id is given.
        if (id is null || Guid.TryParseExact(id, "D", out _))
            commands.Writer.TryWrite(id is not null && screen
                ? "view screen " + id
                : "view " + (id ?? "-"));
    }

    public void StartShare(IntPtr owner, bool audio, bool fixture = false) => WriteControl(
        FormattableString.Invariant($"share {(fixture ? "fixture" : "pick")} {(audio ? 1 : 0)} {owner.ToInt64()}"));

    public void StopShare() => WriteControl("share stop");

    public void ListenToShare(bool on) =>
        commands.Writer.TryWrite(on ? "share listen on" : "share listen off");

    private async Task WriteControl(string command)
    {
        try { await commands.Writer.WriteAsync(command); }
        catch (ChannelClosedException) { }
    }

    /// <summary>
    /// Exactly 52 characters from the Base32 alphabet: A–Z and 2–7.
    /// </summary>
    private static bool ValidKey(string key) => key.Length == 52 &&
        key.All(ch => ch is >= 'A' and <= 'Z' or >= '2' and <= '7');

    public void Close()
    {
        // Only the first call goes on; later calls return at once.
        if (Interlocked.Exchange(ref ended, 1) != 0) return;
        Frames?.Dispose();
        commands.Writer.TryComplete();
    }

    private async Task Write(string[] handshake)
    {
        try
        {
            // Pipe or process errors end the exchange quietly and fall through to the shutdown
            // below.
            try
            {
                // Disposing the input closes the helper's stdin after "leave" is sent.
                using var input = worker.StandardInput;
                foreach (var item in handshake) await input.WriteLineAsync(item.AsMemory());
                await input.FlushAsync();
                await foreach (var command in commands.Reader.ReadAllAsync())
                {
                    // After Close, commands still queued are dropped rather than sent.
                    if (Volatile.Read(in ended) != 0) break;
                    await input.WriteLineAsync(command.AsMemory());
                    await input.FlushAsync();
                }
                await input.WriteLineAsync("leave");
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        }
        finally
        {
            // The helper gets three seconds to exit by itself before being killed, and the process
            // is disposed however it ended.
            using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                try { await worker.WaitForExitAsync(grace.Token); }
                catch (OperationCanceledException)
                {
                    if (!worker.HasExited) worker.Kill();
                    try { await worker.WaitForExitAsync(); }
                    catch (InvalidOperationException) { }
                }
            }
            finally
            {
                worker.Dispose();
            }
        }
    }
}
