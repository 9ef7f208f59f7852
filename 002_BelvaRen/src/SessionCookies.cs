/*
 * Holds a session and device cookie pair that is usable only before its expiry.
 */
using System.Linq;

namespace BelvaRen;

internal sealed record SessionCookies(
    string Session,
    string Device,
    DateTimeOffset Expires)
{
    public bool IsUsable => Expires > DateTimeOffset.UtcNow && Valid(Session) && Valid(Device);

    /// <summary>
    /// Exactly 43 characters of ASCII letters, digits, '-' or '_'; null fails.
    /// </summary>
    private static bool Valid(string value) => value is { Length: 43 }
        && value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_');
}
