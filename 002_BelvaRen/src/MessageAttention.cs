using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LostikPreview;

namespace BelvaRen;

/// <summary>
/// What draws the eye to the program: the tray icon and its tooltip (call, birthday, unread and
/// status, in that order), its blinking while something is unread, the matching unread frame of
/// the chat window, and the taskbar flash.
/// </summary>
internal sealed class MessageAttention : IDisposable
{
    private readonly TrayIcon? tray;
    private readonly DispatcherTimer blink = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private DesktopOptions options = new();
    private Bitmap? statusIcon;
    private string statusText = "BelvaRen";
    private long unread;
    private bool birthday, call, speaking, phase;

    /// <summary>Raised when the unread frame shows or hides.</summary>
    public event Action<bool>? UnreadFrameChanged;

    public MessageAttention(bool showTray, Func<Task> openFromTray)
    {
        if (showTray)
        {
            tray = new TrayIcon { ToolTipText = statusText, IsVisible = true };
            tray.Clicked += (_, _) => _ = openFromTray();
        }
        blink.Tick += (_, _) => { phase = !phase; Paint(); };
        Paint();
    }

    public bool HasUnread => unread > 0;
    /// <summary>The tray shows the birthday state, so a tray click opens the reminder.</summary>
    public bool BirthdayInTray => birthday && !call;
    /// <summary>The chat window's unread mark, on in step with the tray's blinking.</summary>
    public bool UnreadFrameVisible { get; private set; }

    public void SetMenu(NativeMenu menu)
    {
        if (tray is not null) tray.Menu = menu;
    }

    public void ApplyOptions(DesktopOptions value)
    {
        options = value;
        Paint();
    }

    public void SetStatus(BrandIcon state, Bitmap? icon, string text)
    {
        statusIcon = icon ?? LostikIcons.Get(state);
        statusText = text;
        Paint();
    }

    public void SetUnread(long count)
    {
        unread = Math.Max(0, count);
        Paint();
    }

    public void SetBirthday(bool value)
    {
        birthday = value;
        Paint();
    }

    public void SetCall(bool active, bool talking)
    {
        call = active;
        speaking = active && talking;
        Paint();
    }

    /// <summary>Flashes the window's taskbar button until it is activated (Windows only).</summary>
    public void Flash(Window window)
    {
        if (!OperatingSystem.IsWindows() || window.TryGetPlatformHandle()?.Handle is not { } handle) return;
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(), Window = handle, Flags = 0x3 | 0xC, Count = 0,
        };
        FlashWindowEx(ref info);
    }

    public void Reset()
    {
        unread = 0;
        birthday = call = speaking = false;
        Paint();
    }

    public void Dispose()
    {
        blink.Stop();
        if (tray is not null) tray.IsVisible = false;
        tray?.Dispose();
    }

    private void Paint()
    {
        var blinking = HasUnread && options.BlinkTray && !call;
        if (blinking) blink.Start();
        else { blink.Stop(); phase = false; }
        var (icon, text) = call ? (RosterIcons.Get(speaking ? "call-headset" : "call-accept"), "Звонок")
            : birthday ? (RosterIcons.Get("birthday-balloons"), "День рождения")
            : HasUnread ? (phase ? statusIcon : RosterIcons.Get("tray-unread"), $"Непрочитанные диалоги: {unread}")
            : (statusIcon, statusText);
        if (tray is not null)
        {
            if (icon is not null) tray.Icon = new WindowIcon(icon);
            tray.ToolTipText = "BelvaRen · " + text;
        }
        var frame = HasUnread && (!blinking || !phase);
        if (frame == UnreadFrameVisible) return;
        UnreadFrameVisible = frame;
        UnreadFrameChanged?.Invoke(frame);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags, Count, Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}
