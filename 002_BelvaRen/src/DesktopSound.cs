/*
 * Declares seven named sound cues as an enum with default values zero through six.
 */
namespace BelvaRen;

internal enum DesktopSound
{
    Incoming,
    Outgoing,
    Buzz,
    Ringtone,
    Ringback,
    Busy,
    Hangup
}
