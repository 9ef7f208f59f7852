/*
 * Drives the chat composer of a window signed in as alice and checks what bob's client reads back.
 * The first test bolds and colours parts of the text by selection, adds a smile from its dialog
 * and a mention from ContactPicker, then compares the FormatV1 spans on bob's side. The second
 * test checks a buzz in both directions, turning off notices for one conversation, and blocking
 * bob from the chat menu.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using BelvaRen;

namespace BelvaRen.Tests;

/// <summary>What the composer adds to a message: formatting, smiles, mentions; and buzz, mute and block.</summary>
public class ComposerTests
{
    static readonly CancellationToken None = CancellationToken.None;

    [AvaloniaFact]
    public async Task FormattingSmilesAndMentionsReachTheOtherSide()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var window = await SignInTests.SignedIn(site, "alice");
        var chat = await ChatTests.Open(window, "Борис Смирнов");
        var editor = Ux.Named<TextBox>(chat, "Текст сообщения");
        editor.Text = "Жирный и красный";
        // The formatting keys wait for the site's features.
        await Ux.Until(() => Ux.Named<Button>(chat, "Жирный").IsEffectivelyEnabled, what: "formatting toolbar");
        (editor.SelectionStart, editor.SelectionEnd) = (0, 6);
        Ux.Click(Ux.Named<Button>(chat, "Жирный"));
        (editor.SelectionStart, editor.SelectionEnd) = (9, 16);
        await Ux.OpenMenu(Ux.Named<Button>(chat, "Цвет текста"));
        Ux.Pick("Красный");
        // Text added after the red words takes their colour, as typing at the end of a run does.
        editor.CaretIndex = editor.Text!.Length;

        Ux.Click(Ux.Named<Button>(chat, "Смайлики"));
        // The "Улыбка" choice inserts ":)" at the caret, right after "красный", as the final text
        // shows.
        await Ux.Answer("Смайлы · Lostik", "Улыбка");
        await Ux.OpenMenu(Ux.Named<Button>(chat, "Меню"));
        Ux.Pick("Упомянуть контакт…");
        await Ux.Until(() => Ux.Open<ContactPicker>() is not null, what: "contact picker");
        var picker = Ux.Open<ContactPicker>()!;
        var query = Ux.Named<TextBox>(picker, "Логин или имя");
        query.Text = "bob";
        // Enter in the query box starts the search.
        query.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = query });
        var people = Ux.Named<ListBox>(picker, "Найденные контакты");
        await Ux.Until(() => people.ItemCount > 0, what: "search results");
        people.SelectedIndex = 0;
        Ux.Click(Ux.Named<Button>(picker, "Вставить @логин"));
        // The mention goes in as " @bob", with a leading space, at the end of the text.
        await Ux.Until(() => editor.Text!.EndsWith("@bob"), what: "mention");
        Assert.Equal("Жирный и красный:) @bob", editor.Text);

        ChatTests.Send(chat, editor.Text);
        var conversation = (await bob.StartChat("alice", None)).Id;
        // In the sent message the mention shows as a button named "Анкета @bob", and the smile as
        // an image named "Улыбка".
        await Ux.Until(() => Ux.Find<Button>(chat, "Анкета @bob") is not null && Ux.Find<Image>(chat, "Улыбка") is not null, what: "rendered mention and smile");
        var message = Assert.Single((await bob.History(conversation, 0, None)).Items);
        // Bold covers 0 to 6 and " и " stays plain. The red run stretches over ":) @bob" added at
        // its end, so the three span texts join to the whole body.
        Assert.Equal([new FormatSpan("Жирный", Bold: true), new FormatSpan(" и "), new FormatSpan("красный:) @bob", Color: "red")], message.FormatV1);
        window.Close();
    }

    [AvaloniaFact]
    public async Task BuzzMuteAndBlockFromTheChat()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var window = await SignInTests.SignedIn(site, "alice");
        var conversation = (await bob.StartChat("alice", None)).Id;
        // A buzz from Bob: the notice, and the window shakes.
        var shook = false;
        // Any move of the window counts as the shake.
        window.PositionChanged += (_, _) => shook = true;
        // Waits for alice's status text before the buzz is sent.
        await Ux.Until(() => Ux.Shows(window, "Работаю"), what: "online");
        await bob.SendBuzz(conversation, None);
        await Ux.Until(() => Ux.Open<MessageNotice>() is { } notice && Ux.Shows(notice, "Будильник от"), what: "buzz notice");
        await Ux.Until(() => shook, what: "shake");
        Ux.Open<MessageNotice>()!.Close();

        // Alice buzzes back from the chat menu, and Bob's socket gets it.
        var events = new List<string>();
        using var stop = new CancellationTokenSource();
        // bob's socket opens before the menu click, so the conversation.buzz event cannot be
        // missed; it is cancelled and awaited once seen.
        var watching = await Site.Connect(bob, stop.Token, (type, _) => { lock (events) events.Add(type); });
        var chat = await ChatTests.Open(window, "Борис Смирнов");
        await Ux.OpenMenu(Ux.Named<Button>(chat, "Меню"));
        Ux.Pick("Будильник");
        await Ux.Until(() => { lock (events) return events.Contains("conversation.buzz"); }, what: "buzz received");
        stop.Cancel();
        await watching;

        // Muted, a message raises no notice.
        await Ux.OpenMenu(Ux.Named<Button>(chat, "Меню"));
        // This item switches message notices off for the conversation.
        Ux.Pick("Уведомлять о сообщениях");
        chat.Close();
        await bob.Post(conversation, new SendRequest("Тихо", "m-1", "", 0, 0, null, null), None);
        await Ux.Until(() => Ux.Shows(window, "Непрочитанные: 1"), what: "unread");
        // The unread counter proves the message arrived, and the 600 ms pause gives a notice time
        // to appear before the check that none did.
        await Task.Delay(600);
        Assert.Null(Ux.Open<MessageNotice>());

        // Blocked from the chat, Bob can no longer write.
        chat = await ChatTests.Open(window, "Борис Смирнов");
        await Ux.OpenMenu(Ux.Named<Button>(chat, "Меню"));
        Ux.Pick("Заблокировать…");
        await Ux.Answer("Заблокировать контакт?", "Подтвердить");
        await Ux.Until(() => Ux.Shows(chat, "Вы заблокировали собеседника."), what: "blocked");
        // After the block, bob's post is refused with the "blocked" code in ApiError.Message.
        Assert.Equal("blocked", (await Assert.ThrowsAsync<ApiError>(() => bob.Post(conversation, new SendRequest("?", "m-2", "", 0, 0, null, null), None))).Message);
        window.Close();
    }
}
