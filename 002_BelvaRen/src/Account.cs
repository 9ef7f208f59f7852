/*
 * Immutable records describing an account and a user's profile, where ProfileDetails nests
 * presence, favorites and appearance records, and every optional member defaults to null or false
 * when omitted.
 */
namespace BelvaRen;

internal sealed record Account(string Id, string Handle, string Nickname, string AvatarUrl);

internal sealed record ProfileDetails(
    string Id, string Status, string Bio, ProfilePresence Presence,
    string? Nickname = null, string? AvatarUrl = null,
    string[]? Links = null, string[]? Interests = null,
    ProfileFavorites? Favorites = null,
    ProfileAppearance? Appearance = null,
    bool CanMessage = false,
    bool Restricted = false);

internal sealed record ProfileFavorites(string Music, string Films, string Shows, string Books, string Quotes, string Games);

internal sealed record ProfileAppearance(int CoverPosition, ProfileCover? Cover);
internal sealed record ProfileCover(string Url, bool Animated);

/// <summary>
/// Online is nullable, so an unknown status stays distinct from offline.
/// </summary>
internal sealed record ProfilePresence(bool Visible, bool? Online, string? LastSeen = null);
