using System.Net;
using System.Text.Json.Serialization;

namespace BelvaRen;

/// <summary>
/// A non-success reply from the site. Message is the server's error code (for example
/// "call_busy"); Hint is the text shown to the user.
/// </summary>
internal sealed class ApiError(HttpStatusCode status, string error, TimeSpan? retryAfter) : Exception(error)
{
    public HttpStatusCode Status { get; } = status;
    public TimeSpan? RetryAfter { get; } = retryAfter;

    public string Hint => Message switch
    {
        "invalid_credentials" => "Неверный логин или пароль.",
        "invalid_code" => "Неверный код.",
        "call_busy" => "Собеседник уже разговаривает.",
        "blocked" => "Отправка этому контакту недоступна.",
        "too_large" => "Файл слишком большой.",
        _ => Status switch
        {
            HttpStatusCode.Unauthorized => "Сеанс завершён. Войдите снова.",
            HttpStatusCode.Forbidden => "Действие недоступно.",
            HttpStatusCode.NotFound => "Не найдено.",
            HttpStatusCode.TooManyRequests => "Слишком много запросов. Попробуйте позже.",
            >= HttpStatusCode.InternalServerError => "Сервер Tormebex недоступен. Попробуйте позже.",
            _ => "Запрос отклонён сервером.",
        },
    };
}

/// <summary>The first sign-in step: an account, or a challenge that needs a code.</summary>
internal sealed record LoginStep(Account? Account, string? Challenge);

internal sealed record HistoryPage(List<Message> Items, bool HasMore, Revision? Revision);

internal sealed record HistoryChanges(bool Reset, List<Message> Items);

internal sealed record SendRequest(
    string Body,
    string ClientId,
    string SenderId,
    long VisibleFrom,
    long ReplyTo,
    string[]? AttachmentIds,
    [property: JsonPropertyName("format_v1")] FormatSpan[]? FormatV1);

internal sealed record SearchResults(List<Message> Items, bool HasMore);

internal sealed record SiteAnnouncement(string? Announcement);

internal sealed record DesktopNewsPage(List<DesktopNewsItem> Items, string? NextCursor);

internal sealed record DesktopNewsItem(string Id, string Title, DateTimeOffset PublishedAt, string Body);

internal sealed record DesktopRelease(string Version, long Size, string Sha256, string? Notes = null);

internal sealed record DesktopReleaseResponse(DesktopRelease? Release);

/// <summary>
/// One run of a formatted message; the runs of a message tile its body in order. Color is a key
/// of MessageFormat.Colors, or null or empty for the default colour.
/// </summary>
internal sealed record FormatSpan(string Text, bool Bold = false, bool Italic = false, string? Color = null);

/// <summary>The reply to a group change: the group as it now stands, or null once this account is out of it.</summary>
internal sealed record ChatGroupChange(ChatGroupDetails? Detail);
