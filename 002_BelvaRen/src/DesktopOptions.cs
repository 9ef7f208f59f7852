namespace BelvaRen;

/// <summary>Local client behavior that does not influence the wire protocol.</summary>
internal sealed record DesktopOptions(
    bool Alerts = true,
    bool AlertText = true,
    bool EnterSends = true,
    bool ListPreviews = true,
    bool MessageSounds = true,
    bool BlinkTray = true,
    bool FlashTaskbar = true,
    bool AttachmentAlerts = true,
    bool OnlineAlerts = false,
    bool StatusAlerts = false,
    bool IncomingSounds = true,
    bool OutgoingSounds = true,
    bool TypingSignals = true,
    bool BuzzAlerts = true,
    bool BuzzSounds = true,
    bool BuzzShake = true,
    bool BirthdayAlerts = true,
    int BirthdayDays = 3,
    bool BirthdayRepeat = false,
    int BirthdayHours = 6,
    bool BirthdayEachLogin = false);
