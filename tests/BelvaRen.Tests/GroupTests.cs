/*
 * Tests group conversations end to end: the UI of one account and the API clients of other seed
 * accounts act on the same site, and each side's change is checked on the other. Member rows in a
 * chat window are Borders whose accessibility names join a role word and the display name. A row's
 * name changing, for example from invited to member, therefore shows a change of state. Owner
 * actions go through the profile menu and each row's context menu, and server state is read back
 * through another member's client.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BelvaRen;

namespace BelvaRen.Tests;

/// <summary>Groups: create with an invite, the owner's changes, and invitations accepted or declined.</summary>
public class GroupTests
{
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Opens the menu under the named button in any window, chat windows included, and clicks an
    /// item.
    /// </summary>
    static async Task Menu(Window window, string key, string item)
    {
        await Ux.OpenMenu(Ux.Named<Button>(window, key));
        Ux.Pick(item);
    }

    /// <summary>
    /// Clicks an item of a member row's context menu without opening the menu; Choose raises the
    /// click on the item directly.
    /// </summary>
    static void MemberMenu(ChatWindow chat, string row, string item) =>
        Ux.Choose(Ux.Named<Border>(chat, row).ContextMenu!.Items, item);

    [AvaloniaFact]
    public async Task TheOwnerCreatesInvitesRenamesRevokesRemovesAndTransfers()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        using var carol = await site.SignIn("carol");
        var window = await SignInTests.SignedIn(site, "alice");
        await Menu(window, "Меню", "Новая группа…");
        // The new-group dialog's first field is the title and its second is the first invitee,
        // given here with a leading @.
        await Ux.Answer("Новая группа", "Создать", dialog =>
        {
            var fields = Ux.All<TextBox>(dialog).ToArray();
            (fields[0].Text, fields[1].Text) = ("Походы", "@bob");
        });
        // Creating the group opens its chat window, where the invitee already has an invited row.
        await Ux.Until(() => Ux.Open<ChatWindow>() is { } chat && Ux.Find<Border>(chat, "Приглашён Борис Смирнов") is not null, what: "group with the invite");
        var chat = Ux.Open<ChatWindow>()!;
        // Single fails unless Bob has exactly one invitation, the one just sent.
        var group = (await bob.GroupInvitations(None)).Single();
        Assert.Equal(("Походы", "Алиса Петрова"), (group.Title, group.From));
        await bob.ChangeGroup(group.Id, new("accept"), None);
        // After Bob accepts through the API, his row's name switches from invited to member.
        await Ux.Until(() => Ux.Find<Border>(chat, "Участник Борис Смирнов") is not null, what: "member");

        await Menu(chat, "Анкета", "Пригласить участника…");
        await Ux.Answer("Пригласить участника", "Пригласить", dialog => Ux.All<TextBox>(dialog).First().Text = "carol");
        await Ux.Until(() => Ux.Find<Border>(chat, "Приглашён Карина Лебедева") is not null, what: "second invite");
        MemberMenu(chat, "Приглашён Карина Лебедева", "Отозвать приглашение…");
        await Ux.Answer("Отозвать приглашение?", "Подтвердить");
        await Ux.Until(() => Ux.Find<Border>(chat, "Приглашён Карина Лебедева") is null, what: "revoke");
        // The revoked invitation is gone from Carol's side as well.
        Assert.Empty(await carol.GroupInvitations(None));

        await Menu(chat, "Анкета", "Переименовать группу…");
        await Ux.Answer("Название группы", "Сохранить", dialog => Ux.All<TextBox>(dialog).First().Text = "Горы");
        await Ux.Until(() => Ux.Shows(chat, "Горы"), what: "rename");
        // A member reads the new title back from the site, not only from the local window.
        Assert.Equal("Горы", (await bob.ReadGroup(group.Id, None)).Title);

        MemberMenu(chat, "Участник Борис Смирнов", "Передать права владельца…");
        await Ux.Answer("Передать права владельца?", "Подтвердить");
        // After the transfer the wait accepts any of three outcomes: the chat window is gone, no
        // owner label is shown, or the owner label sits inside Bob's row. The server check below
        // decides.
        await Ux.Until(() => Ux.Open<ChatWindow>() is null || !Ux.Shows(chat, "Владелец") || Ux.Find<Border>(chat, "Участник Борис Смирнов") is { } row && Ux.Shows(row, "Владелец"), what: "transfer");
        Assert.Equal((await bob.CurrentAccount(None)).Id, (await bob.ReadGroup(group.Id, None)).OwnerId);

        // Bob, now the owner, removes Alice; her tab closes.
        var me = (await bob.ReadGroup(group.Id, None)).Members.Single(member => member.Handle == "alice");
        // Removal names the member both by handle and by the id taken from the group's member
        // list.
        await bob.ChangeGroup(group.Id, new("remove", "", "alice", me.Id), None);
        // Either Alice's own member row disappears or the whole chat window is hidden.
        await Ux.Until(() => Ux.Find<Border>(chat, "Участник Алиса Петрова (вы)") is null || !chat.IsVisible, what: "removed");
        window.Close();
    }

    [AvaloniaFact]
    public async Task InvitationsAreAcceptedOrDeclinedAndAMemberLeaves()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var hikes = await bob.CreateGroup("Походы", None);
        var films = await bob.CreateGroup("Кино", None);
        // One invite uses the bare handle and the other an @-prefixed one, and both reach Alice.
        await bob.Invite(hikes.Id, "alice", None);
        await bob.Invite(films.Id, "@alice", None);
        var window = await SignInTests.SignedIn(site, "alice");
        await Menu(window, "Меню", "Приглашения в группы…");
        // Waiting for the decline button of one invitation makes sure the dialog's list has
        // loaded.
        await Ux.Until(() => Ux.Dialog("Приглашения в группы") is { } open && Ux.Find<Button>(open, "Отклонить приглашение Кино") is not null, what: "invitations");
        var dialog = Ux.Dialog("Приглашения в группы")!;
        Ux.Click(Ux.Named<Button>(dialog, "Отклонить приглашение Кино"));
        // The dialog stays open and loses only the declined entry.
        await Ux.Until(() => Ux.Find<Button>(dialog, "Отклонить приглашение Кино") is null, what: "decline");
        Ux.Click(Ux.Named<Button>(dialog, "Принять приглашение Походы"));
        await Ux.Until(() => Ux.Open<ChatWindow>() is { } chat && Ux.Shows(chat, "Походы"), what: "accepted group");
        // On the site, the declined invitation is cleared and the accepted one has made Alice a
        // member.
        Assert.Empty((await bob.ReadGroup(films.Id, None)).Invited);
        Assert.Contains((await bob.ReadGroup(hikes.Id, None)).Members, member => member.Handle == "alice");

        var chat = Ux.Open<ChatWindow>()!;
        await Ux.Until(() => Ux.Find<Border>(chat, "Участник Алиса Петрова") is not null, what: "roster");
        await Menu(chat, "Анкета", "Покинуть группу…");
        await Ux.Answer("Покинуть группу?", "Подтвердить");
        // Leaving closes the group's chat window.
        await Ux.Until(() => Ux.Open<ChatWindow>() is null, what: "tab closed");
        Assert.DoesNotContain((await bob.ReadGroup(hikes.Id, None)).Members, member => member.Handle == "alice");
        window.Close();
    }
}
