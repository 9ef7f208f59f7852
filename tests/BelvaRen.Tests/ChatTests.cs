/*
 * Headless Avalonia UI tests in which a DirectoryWindow signed in as alice talks with bob, who is
 * driven through TormebexApi on the same site. Open and Send are shared with the editing and
 * composer tests: Open picks a roster row by its shown name and presses "Диалог", and Send fills
 * the message box and raises Enter. Assertions poll the UI with Ux.Until and check the server side
 * through bob's History. The editing tests cover edit, reply and delete from a message's context
 * menu, loading an older page, drafts kept across closing, and a send retried after the server
 * returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelvaRen;

namespace BelvaRen.Tests;

/// <summary>Conversations between a signed-in window and a second account on the stand-in.</summary>
public class ChatTests
{
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>Selects the roster row that shows the name and opens it with the "Диалог" key.</summary>
    internal static async Task<ChatWindow> Open(DirectoryWindow window, string name)
    {
        var list = Ux.Named<ListBox>(window, "Список диалогов и людей");
        // Waits for the row because the roster fills in after sign-in. A row matches when its
        // content shows the name.
        await Ux.Until(() => list.Items.OfType<ListBoxItem>().Any(item => item.Content is Control row && Ux.Shows(row, name)), what: name);
        list.SelectedItem = list.Items.OfType<ListBoxItem>().First(item => item.Content is Control row && Ux.Shows(row, name));
        Ux.Click(Ux.Named<Button>(window, "Диалог"));
        await Ux.Until(() => Ux.Open<ChatWindow>() is { } chat && Ux.Shows(chat, name), what: "chat window");
        // A second conversation opens as a tab in the same ChatWindow, as the two-tab check shows,
        // so this can return a window that was already open.
        return Ux.Open<ChatWindow>()!;
    }

    internal static void Send(ChatWindow chat, string text)
    {
        var editor = Ux.Named<TextBox>(chat, "Текст сообщения");
        editor.Text = text;
        // A KeyDown routed event with Enter and the editor as source is what sends; the text is
        // set directly, not typed.
        editor.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = editor });
    }

    [AvaloniaFact]
    public async Task MessagesGoBothWaysWithTypingReadMarksAndNotices()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var window = await SignInTests.SignedIn(site, "alice");
        var chat = await Open(window, "Борис Смирнов");
        // An empty message is not sent.
        Send(chat, "   ");
        // Only this message reaches the server: the single-item history check below would fail if
        // the blank one had been sent too.
        Send(chat, "Привет, Боб!");
        // bob's StartChat with alice returns the conversation that already holds her message, so
        // its id serves for the history reads.
        var conversation = (await bob.StartChat("alice", None)).Id;
        await Ux.Until(() => Ux.Shows(chat, "Привет, Боб!"), what: "own message");
        var page = await bob.History(conversation, 0, None);
        Assert.Equal("Привет, Боб!", Assert.Single(page.Items).Body);

        // Typing and a reply reach the open tab.
        await bob.SendTyping(conversation, None);
        await Ux.Until(() => Ux.Shows(chat, "Собеседник печатает…"), what: "typing signal");
        await bob.Post(conversation, new SendRequest("Привет, Алиса!", "b-1", "", 0, 0, null, null), None);
        await Ux.Until(() => Ux.Shows(chat, "Привет, Алиса!"), what: "reply");

        // With the tab closed, a new message raises a notice and the unread counter.
        chat.Close();
        await bob.Post(conversation, new SendRequest("Ты здесь?", "b-2", "", 0, 0, null, null), None);
        // The notice is a separate MessageNotice window, looked up among the open windows.
        await Ux.Until(() => Ux.Open<MessageNotice>() is { } notice && Ux.Shows(notice, "Ты здесь?"), what: "message notice");
        await Ux.Until(() => Ux.Shows(window, "Непрочитанные: 1"), what: "unread counter");
        // Opening the conversation marks it read, which clears the counter.
        chat = await Open(window, "Борис Смирнов");
        chat.Activate();
        await Ux.Until(() => Ux.Shows(window, "Нет новых писем"), what: "read mark");

        // A second conversation opens in a second tab; a click on a tab selects it again.
        await Open(window, "Карина Лебедева");
        // Each tab is a Border named after the peer; both must exist before the click.
        await Ux.Until(() => Ux.Find<Border>(chat, "Борис Смирнов") is not null && Ux.Find<Border>(chat, "Карина Лебедева") is not null, what: "two tabs");
        var tab = Ux.Named<Border>(chat, "Борис Смирнов");
        // A point at 10, 5 inside the tab is translated to window coordinates, which the headless
        // MouseDown and MouseUp take.
        var point = tab.TranslatePoint(new Avalonia.Point(10, 5), chat)!.Value;
        chat.MouseDown(point, MouseButton.Left);
        chat.MouseUp(point, MouseButton.Left);
        // Selecting the first tab shows its latest reply again.
        await Ux.Until(() => Ux.Shows(chat, "Привет, Алиса!"), what: "selected tab");
        window.Close();
    }
}

public class ChatEditingTests
{
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// A message panel is the first StackPanel, in tree order, that has a context menu and shows
    /// the text.
    /// </summary>
    static StackPanel MessagePanel(ChatWindow chat, string text) =>
        Ux.All<StackPanel>(chat).First(panel => panel.ContextMenu is not null && Ux.Shows(panel, text));

    [AvaloniaFact]
    public async Task MessagesAreEditedDeletedAndRepliedTo()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var window = await SignInTests.SignedIn(site, "alice");
        var chat = await ChatTests.Open(window, "Борис Смирнов");
        ChatTests.Send(chat, "Первое");
        await Ux.Until(() => Ux.Shows(chat, "Первое"));
        Ux.Choose(MessagePanel(chat, "Первое").ContextMenu!.Items, "Изменить");
        // The dialog's first TextBox gets the new text before "Сохранить" is pressed.
        await Ux.Answer("Изменить сообщение", "Сохранить", dialog => Ux.All<TextBox>(dialog).First().Text = "Первое, исправленное");
        await Ux.Until(() => Ux.Shows(chat, "Первое, исправленное") && Ux.Shows(chat, "изменено"), what: "edit");

        // Choosing "Ответить" only marks the reply; the next Send carries it, as bob's copy of
        // "Ответ" has ReplyTo set.
        Ux.Choose(MessagePanel(chat, "Первое, исправленное").ContextMenu!.Items, "Ответить");
        ChatTests.Send(chat, "Ответ");
        var conversation = (await bob.StartChat("alice", None)).Id;
        await Ux.Until(() => Ux.Shows(chat, "Ответ"));
        var reply = (await bob.History(conversation, 0, None)).Items.Single(item => item.Body == "Ответ");
        Assert.Equal("Первое, исправленное", reply.ReplyTo?.Body);

        Ux.Choose(MessagePanel(chat, "Ответ").ContextMenu!.Items, "Удалить");
        await Ux.Answer("Удалить сообщение?", "Подтвердить");
        await Ux.Until(() => Ux.Shows(chat, "Сообщение удалено"), what: "delete");
        // The deleted message stays in bob's history with Deleted set instead of disappearing.
        Assert.True((await bob.History(conversation, 0, None)).Items.Single(item => item.Id == reply.Id).Deleted);
        window.Close();
    }

    [AvaloniaFact]
    public async Task OlderHistoryLoadsAndDraftsSurviveClosingTheTab()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var conversation = (await bob.StartChat("alice", None)).Id;
        // Posts 35 messages: the chat first shows 30, and the "Ранние сообщения" item brings the
        // remaining 5.
        for (var i = 1; i <= 35; i++)
            await bob.Post(conversation, new SendRequest($"Сообщение {i:00}", $"n{i}", "", 0, 0, null, null), None);
        var window = await SignInTests.SignedIn(site, "alice");
        var chat = await ChatTests.Open(window, "Борис Смирнов");
        var feed = Ux.All<ListBox>(chat).First();
        await Ux.Until(() => feed.ItemCount == 30, what: "newest page");
        // "Сообщение 01" is the oldest of the 35, so it lies outside the newest page of 30.
        Assert.DoesNotContain(feed.Items.OfType<Message>(), message => message.Body == "Сообщение 01");
        await Ux.OpenMenu(Ux.Named<Button>(chat, "Меню"));
        Ux.Pick("Ранние сообщения");
        await Ux.Until(() => feed.ItemCount == 35, what: "older page");

        Ux.Named<TextBox>(chat, "Текст сообщения").Text = "Недописанное";
        // Waits half a second before closing, so the draft has been kept by the time the tab goes.
        await Task.Delay(500);
        chat.Close();
        chat = await ChatTests.Open(window, "Борис Смирнов");
        await Ux.Until(() => Ux.Named<TextBox>(chat, "Текст сообщения").Text == "Недописанное", what: "draft");
        window.Close();
    }

    [AvaloniaFact]
    public async Task AMessageSentWhileTheServerIsDownStaysPendingAndGoesWithRetry()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var window = await SignInTests.SignedIn(site, "alice");
        var chat = await ChatTests.Open(window, "Борис Смирнов");
        // With the server stopped, the send cannot go through, and the message stays in the feed
        // as a pending row.
        await site.Stop();
        ChatTests.Send(chat, "Дойдёт позже");
        // The pending row's "Повторить" button is matched by its content and visibility, not by
        // the control name that Find looks up.
        await Ux.Until(() => Ux.Find<Button>(chat, "Повторить") is null && Ux.All<Button>(chat).Any(b => b.Content as string == "Повторить" && b.IsEffectivelyVisible), what: "pending row");
        await site.Restart();
        // The retry is pressed after Restart; the message then goes out and its visible
        // "Повторить" button goes away.
        Ux.Click(Ux.All<Button>(chat).First(b => b.Content as string == "Повторить"));
        var conversation = (await bob.StartChat("alice", None)).Id;
        await Ux.Until(() => Ux.Shows(chat, "Дойдёт позже") && !Ux.All<Button>(chat).Any(b => b.Content as string == "Повторить" && b.IsEffectivelyVisible), what: "sent after retry");
        // Exactly one message reaches bob, so the failed attempt left no copy on the server.
        Assert.Equal("Дойдёт позже", Assert.Single((await bob.History(conversation, 0, None)).Items).Body);
        window.Close();
    }
}
