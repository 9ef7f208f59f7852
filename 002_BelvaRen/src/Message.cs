/*
 * Immutable message records: a Message carries sender, timestamps, version, hide and delete flags,
 * an optional quoted reply and attachments, and FormatV1 is bound to the JSON name format_v1.
 */
using System.Text.Json.Serialization;

namespace BelvaRen;

internal sealed record Quote(
    long Sequence,
    string SenderNickname,
    string Body);

internal sealed record Message(
    string Id,
    long Sequence,
    string SenderId,
    string SenderNickname,
    string? Body,
    DateTimeOffset CreatedAt,
    DateTimeOffset? UpdatedAt,
    long Version,
    bool Hidden,
    bool Deleted,
    Quote? ReplyTo,
    MediaFile? Attachment,
    MediaFile[]? Attachments,
    [property: JsonPropertyName("format_v1")] FormatSpan[]? FormatV1 = null)
{
    /// <summary>
    /// A hidden or deleted flag wins over the body, an empty or null body falls back to an
    /// attachment label, and otherwise the result is an empty string.
    /// </summary>
    public string VisibleText =>
        Hidden || Deleted ? "Сообщение удалено"
        : Body is { Length: > 0 } ? Body
        : Attachment is not null || Attachments is { Length: > 0 } ? "Вложение"
        : "";
}
