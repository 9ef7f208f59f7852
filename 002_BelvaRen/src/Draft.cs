namespace BelvaRen;

/// <summary>The user's unsent post for one room.</summary>
internal sealed record Draft(string Body, long ReplyTo, FormatSpan[]? FormatV1 = null);

/// <summary>
/// A post the user has sent but that the room has not yet delivered back. It is matched by its
/// ClientId when the echo arrives.
/// </summary>
internal sealed record Pending(string ClientId, string Body, long ReplyTo, long VisibleFrom,
    string[] AttachmentIds, FormatSpan[]? FormatV1 = null);
