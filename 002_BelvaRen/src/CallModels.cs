/*
 * Immutable records hold a call's state and its access details, and CurrentCall wraps a single
 * CallState.
 */
namespace BelvaRen
{
    internal sealed record CallState(
        string Id,
        string Conversation,
        bool Incoming,
        bool Video,
        bool Accepted,
        bool Group,
        string[] People,
        int KeyIndex);

    /// <summary>
    /// CallState also has a KeyIndex, and nothing here keeps the two values equal.
    /// </summary>
    internal sealed record CallAccess(
        string Url,
        string Token,
        string MediaKey,
        string Identity,
        int KeyIndex);

    internal sealed record CurrentCall(CallState Call);
}
