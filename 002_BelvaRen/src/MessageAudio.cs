using System.Runtime.InteropServices;

namespace BelvaRen;

/// <summary>
/// Sound cues through the Windows system sounds. Elsewhere there are none: Play reports that
/// nothing played.
/// </summary>
internal sealed class MessageAudio : IDisposable
{
    private const uint Async = 0x0001, NoDefault = 0x0002, Alias = 0x00010000;
    private bool disposed;

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? sound, nint module, uint flags);

    /// <summary>True when the sound started.</summary>
    public bool Play(DesktopSound sound)
    {
        if (disposed || !OperatingSystem.IsWindows()) return false;
        var alias = sound switch
        {
            DesktopSound.Incoming => "MailBeep",
            DesktopSound.Outgoing => "SystemNotification",
            DesktopSound.Buzz => "SystemExclamation",
            DesktopSound.Ringtone or DesktopSound.Ringback => "SystemAsterisk",
            DesktopSound.Busy => "SystemHand",
            _ => ".Default",
        };
        return PlaySound(alias, 0, Alias | Async | NoDefault);
    }

    public bool Play(bool incoming) => Play(incoming ? DesktopSound.Incoming : DesktopSound.Outgoing);

    /// <summary>Stops a system sound still playing, such as a ring.</summary>
    public static void StopWindowsSound()
    {
        if (OperatingSystem.IsWindows()) PlaySound(null, 0, 0);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        StopWindowsSound();
    }
}
