namespace BelvaRen;

/// <summary>A birthday date; the year may be unknown.</summary>
internal sealed record BirthdayDate(int Day, int Month, int? Year);

/// <summary>One person with an upcoming birthday.</summary>
internal sealed record BirthdayReminder(Account Person, int DaysUntil, int? Age)
{
    /// <summary>A short relative date such as “Сегодня” or “Через 3 дня”.</summary>
    public string When => DaysUntil switch
    {
        0 => "Сегодня",
        1 => "Завтра",
        _ => "Через " + DaysUntil + " " + Plural(DaysUntil, "день", "дня", "дней"),
    };

    /// <summary>The age they are about to reach, or null when it is unknown.</summary>
    public string? Years => Age is { } value ? value + " " + Plural(value, "год", "года", "лет") : null;

    /// <summary>
    /// Negative values fall through to the "many" form for most inputs, since C# remainder keeps
    /// the sign.
    /// </summary>
    private static string Plural(int value, string one, string few, string many)
    {
        int rest100 = value % 100, rest10 = value % 10;
        // Russian plural choice: 11–14 take the "many" form despite their last digit, so 21 gives
        // "год", 23 gives "года", 12 gives "лет" and 112 gives "лет"; otherwise the last digit
        // decides (1 one, 2–4 few, rest many).
        return rest100 is >= 11 and <= 14 ? many : rest10 switch { 1 => one, >= 2 and <= 4 => few, _ => many };
    }
}

/// <summary>My own birthday and the reminders for others.</summary>
internal sealed record BirthdayList(BirthdayDate? Own, BirthdayReminder[] Items);
