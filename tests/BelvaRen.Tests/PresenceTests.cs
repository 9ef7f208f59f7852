/*
 * Checks presence from both ends. The UI account changes its own status, visibility and connection
 * while Bob's API client reads her profile. Bob's event socket connecting, or his status changing,
 * raises notices in Alice's window. The status button's centred text is read as the status now
 * shown, and contact-menu items set per-contact notices, presence rules and friendship, each
 * confirmed on the site.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BelvaRen;

namespace BelvaRen.Tests;

/// <summary>Presence and status: notices, the own status, invisible and disconnected, presence rules.</summary>
public class PresenceTests
{
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Opens the status chooser and waits until the wanted option is visible and enabled before
    /// clicking it.
    /// </summary>
    static async Task ChooseStatus(DirectoryWindow window, string label)
    {
        Ux.Click(Ux.Named<Button>(window, "Сменить статус"));
        await Ux.Until(() => Ux.Find<Button>(window, label) is { IsEffectivelyEnabled: true }, what: label);
        Ux.Click(Ux.Named<Button>(window, label));
    }

    /// <summary>
    /// The status text is the first centred TextBlock inside the status button; null text reads as
    /// an empty string.
    /// </summary>
    static string Footer(DirectoryWindow window) =>
        Ux.All<TextBlock>(Ux.Named<Button>(window, "Сменить статус")).First(text => text.TextAlignment == Avalonia.Media.TextAlignment.Center).Text ?? "";

    [AvaloniaFact]
    public async Task AContactComingOnlineAndANewStatusEachRaiseTheirNotice()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var window = await SignInTests.SignedIn(site, "alice");
        // Signing in ends with the default status shown, so the steps that follow start online.
        await Ux.Until(() => Footer(window) == "Работаю", what: "online");
        await ContactListTests.ContactMenu(window, "Борис Смирнов", "Уведомлять о выходе в онлайн");
        await ContactListTests.ContactMenu(window, "Борис Смирнов", "Уведомлять о смене статуса");
        using var stop = new CancellationTokenSource();
        // Bob's socket connecting is what brings him online for Alice.
        var watching = await Site.Connect(bob, stop.Token);
        await Ux.Until(() => Ux.Open<MessageNotice>() is { } notice && Ux.Shows(notice, "Контакт в сети"), what: "online notice");
        // Closing the first notice means the next Open only finds a notice raised after it.
        Ux.Open<MessageNotice>()!.Close();
        var bobAccount = await bob.CurrentAccount(None);
        await Ux.Until(() => window.ContactState(bobAccount) == "В сети", what: "presence");
        await bob.SaveProfileStatus("Пью кофе", None);
        // The status-change notice gets a longer limit of 60 seconds.
        await Ux.Until(() => Ux.Open<MessageNotice>() is { } notice && Ux.Shows(notice, "Новый статус") && Ux.Shows(notice, "Пью кофе"), 60000, "status notice");
        stop.Cancel();
        // Cancelling and then awaiting the watch task ends Bob's socket before the site is
        // disposed.
        await watching;
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheOwnStatusInvisibleAndDisconnectedChangeWhatOthersSee()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var window = await SignInTests.SignedIn(site, "alice");
        await Ux.Until(() => Footer(window) == "Работаю", what: "online");
        await ChooseStatus(window, "Не беспокоить");
        await Ux.Until(() => Footer(window) == "Не беспокоить", what: "status text");
        // Bob sees the new status in Alice's profile on the site.
        Assert.Equal("Не беспокоить", (await bob.Profile("alice", None)).Status);

        // The status editor takes free text.
        await ChooseStatus(window, "Редактировать...");
        await Ux.Answer("Редактировать статус", "Сохранить", dialog => Ux.All<TextBox>(dialog).First().Text = "В отпуске");
        await Ux.Until(() => Footer(window) == "В отпуске", what: "edited status");

        Assert.Equal(true, (await bob.Profile("alice", None)).Presence.Online);
        await ChooseStatus(window, "Невидим");
        await Ux.Until(() => Footer(window) == "Невидим", what: "invisible");
        // Invisible keeps the window signed in but makes Alice read as offline to others.
        Assert.Equal(false, (await bob.Profile("alice", None)).Presence.Online);

        await ChooseStatus(window, "Отключен");
        // The footer spells this state with ё, unlike the option label, so the two strings differ.
        await Ux.Until(() => Footer(window) == "Отключён", what: "disconnected");
        // Disconnecting closes Alice's event socket on the site.
        await Ux.Until(() => !site.Connected("alice"), what: "socket closed");
        await ChooseStatus(window, "Онлайн");
        // Going online again brings back the free-text status and reopens the socket.
        await Ux.Until(() => Footer(window) == "В отпуске" && site.Connected("alice"), what: "back online");
        window.Close();
    }

    [AvaloniaFact]
    public async Task PresenceRulesFollowAndUnfollowFromTheContactMenu()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var window = await SignInTests.SignedIn(site, "alice");
        await Ux.Until(() => Footer(window) == "Работаю", what: "online");
        Assert.Equal(true, (await bob.Profile("alice", None)).Presence.Online);
        await ContactListTests.OpenContactMenu(window, "Борис Смирнов");
        // The rule items come alive once the current rule is read.
        await Ux.Until(() => Ux.Menu!.Items.OfType<MenuItem>().First(item => item.Header as string == "Всегда скрывать мой онлайн").IsEnabled, what: "rules");
        Ux.Pick("Всегда скрывать мой онлайн");
        // The rule's effect is read through Bob's client, so this uses the Until overload that
        // polls the server.
        await Ux.Until(async () => (await bob.Profile("alice", None)).Presence.Visible == false, "hidden from bob");

        await ContactListTests.ContactMenu(window, "Борис Смирнов", "Удалить из друзей…");
        await Ux.Answer("Удалить из друзей?", "Удалить");
        // Removing from friends drops Alice's follow of Bob on the site.
        await Ux.Until(() => !site.Follows("alice", "bob"), what: "unfollowed");
        window.Close();
    }
}
