/*
 * Drives the headless contact-list window of a signed-in account against an in-process site and
 * checks what its list shows after each step. Rows are matched through the text of their Tag
 * rather than their drawn controls, so rows scrolled out of view still count. Each test first sets
 * up state on the site through API clients, such as chats and posts. It then signs in through the
 * UI and acts through the roster menu, the contact context menus and dialogs. Every check waits
 * with Ux.Until because the window updates asynchronously, and the presence tests reuse the
 * contact-menu helpers.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using BelvaRen;

namespace BelvaRen.Tests;

/// <summary>The contact list window: its rows, folders, modes, search, contact menu and blocked view.</summary>
public class ContactListTests
{
    /// <summary>
    /// Shorthand for passing no cancellation to the API client calls.
    /// </summary>
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// The list of folders and entries, located by its accessibility name; Ux.Named throws if no
    /// control carries that name.
    /// </summary>
    static ListBox List(DirectoryWindow window) => Ux.Named<ListBox>(window, "Список диалогов и людей");

    /// <summary>The row whose entry or folder has that name (rows out of view are not drawn, so their data is read).</summary>
    static ListBoxItem? Row(DirectoryWindow window, string name) =>
        List(window).Items.OfType<ListBoxItem>().FirstOrDefault(item => item.Tag?.ToString()?.Contains($"Name = {name},") == true);

    /// <summary>Opens a contact's menu as a right click on its row would.</summary>
    internal static async Task OpenContactMenu(DirectoryWindow window, string name)
    {
        // The roster loads asynchronously, so the row may not exist yet; waiting first keeps Row
        // from returning null on the next line.
        await Ux.Until(() => Row(window, name) is not null, what: name);
        var row = Row(window, name)!;
        // OpenContextMenu clears the last-seen menu before raising the request, so a menu left
        // from an earlier step cannot satisfy its wait.
        await Ux.OpenContextMenu(row);
    }

    /// <summary>
    /// Opens the contact's menu and clicks the item with that header; Pick then closes the menu.
    /// </summary>
    internal static async Task ContactMenu(DirectoryWindow window, string name, string item)
    {
        await OpenContactMenu(window, name);
        Ux.Pick(item);
    }

    /// <summary>
    /// Same as ContactMenu but for the roster's own menu button, which holds the folder and
    /// view-mode items.
    /// </summary>
    static async Task RosterMenu(DirectoryWindow window, string item)
    {
        await Ux.OpenMenu(Ux.Named<Button>(window, "Меню списка контактов"));
        Ux.Pick(item);
    }

    [AvaloniaFact]
    public async Task FriendsTemporaryContactsAndRecentConversations()
    {
        // Each test starts its own site, which await using disposes at the end of the test.
        await using var site = await Site.Start();
        using var dave = await site.SignIn("dave");
        var chat = await dave.StartChat("alice", None);
        // Dave writes first, giving Alice one conversation and one temporary contact.
        await dave.Post(chat.Id, new SendRequest("Привет от Давида", "d-1", "", 0, 0, null, null), None);
        var window = await SignInTests.SignedIn(site, "alice");
        // Both the friend row and the temporary contact row must appear before the folder checks
        // below.
        await Ux.Until(() => Row(window, "Борис Смирнов") is not null && Row(window, "Давид Орлов") is not null, what: "friends and the temporary contact");
        // The recent-conversations folder row reports one conversation in its Tag, the one Dave
        // opened.
        Assert.Contains("Total = 1", Row(window, "Недавние диалоги")!.Tag!.ToString());
        // A person who is not a mutual friend stands under the temporary folder, with no online count.
        Assert.Equal("Временные (1), развёрнуто", Avalonia.Automation.AutomationProperties.GetName(Row(window, "Временные")!));
        // The recent folder starts collapsed and opens from the inbox link.
        Ux.Click(Ux.Named<Button>(window, "Открыть диалоги"));
        // Once the recent folder opens, Dave is listed twice, under the temporary folder and under
        // recent conversations, so the count of matching rows goes from 1 to 2.
        await Ux.Until(() => List(window).Items.OfType<ListBoxItem>().Count(item => item.Tag?.ToString()?.Contains("Name = Давид Орлов,") == true) == 2, what: "recent row");
        window.Close();
    }

    [AvaloniaFact]
    public async Task FoldersAndModesAreKeptAcrossSessions()
    {
        await using var site = await Site.Start();
        // A fresh state folder shared by both sessions, so whatever the first session saves is
        // what the second one reads.
        var state = Directory.CreateTempSubdirectory().FullName;
        var window = await SignInTests.SignedIn(site, "alice", state);
        await RosterMenu(window, "Добавить группу контактов");
        // The dialog's first text box takes the folder name.
        await Ux.Answer("Новая группа контактов", "Создать", dialog => Ux.All<TextBox>(dialog).First().Text = "Работа");
        await Ux.Until(() => Row(window, "Работа") is not null, what: "folder");
        // The contact menu offers existing folders as move targets, so picking the new folder's
        // name moves Bob into it.
        await ContactMenu(window, "Борис Смирнов", "Работа");
        // Being listed after the folder row is how the move shows in the list.
        await Ux.Until(() => List(window).Items.IndexOf(Row(window, "Борис Смирнов")) > List(window).Items.IndexOf(Row(window, "Работа")), what: "moved");
        List(window).SelectedItem = Row(window, "Работа");
        // Space on the selected folder row collapses it; the collapsed folder's members leave
        // Items, so Row stops finding Bob.
        List(window).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Space });
        await Ux.Until(() => Row(window, "Борис Смирнов") is null, what: "collapsed");

        // Three view toggles from the roster menu; of these, only online-only is checked in this
        // session, by the offline contact's row disappearing.
        await RosterMenu(window, "Показывать фото");
        await RosterMenu(window, "По учётной записи");
        await RosterMenu(window, "Только онлайн-контакты");
        await Ux.Until(() => Row(window, "Карина Лебедева") is null, what: "online only");
        window.Close();

        // A new session in the same state folder keeps the folder, the membership and the modes.
        window = await SignInTests.SignedIn(site, "alice", state);
        await Ux.Until(() => Row(window, "Работа") is not null, what: "kept folder");
        // Online-only mode came back with the new session, so the offline contact is still
        // missing.
        Assert.Null(Row(window, "Карина Лебедева"));
        // Choosing the item again turns online-only off, which brings the offline contact back.
        await RosterMenu(window, "Только онлайн-контакты");
        // The photo toggle set in the first session is still in effect: her row has no Border 28
        // wide, which this check takes as the photo frame.
        await Ux.Until(() => Row(window, "Карина Лебедева") is { Content: Control row } && !Ux.All<Border>(row).Any(b => b.Width == 28), what: "no photos");
        window.Close();
    }

    [AvaloniaFact]
    public async Task SearchAddContactRenameBlockAndUnblock()
    {
        await using var site = await Site.Start();
        using var dave = await site.SignIn("dave");
        var window = await SignInTests.SignedIn(site, "alice");
        var filter = Ux.All<TextBox>(window).First(box => box.PlaceholderText == "Поиск контактов");
        // Enter runs the search, and the list switches to a results heading.
        filter.Text = "@dav";
        filter.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Ux.Until(() => Ux.Shows(window, "Результаты поиска") && Row(window, "Давид Орлов") is not null, what: "search results");
        // "a" finds three people in pages of two; "Ещё" brings the third.
        filter.Text = "a";
        filter.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // Looked up on each call, so every poll sees the button's current visibility.
        Button More() => Ux.All<Button>(window).First(button => button.Content as string == "Ещё");
        // Two items and a visible more button mean the first page of two arrived with more left to
        // fetch.
        await Ux.Until(() => List(window).ItemCount == 2 && More().IsEffectivelyVisible, what: "first page");
        Ux.Click(More());
        // After the third result the more button hides.
        await Ux.Until(() => List(window).ItemCount == 3 && !More().IsEffectivelyVisible, what: "next page");
        // Left in the box without Enter, this text only seeds the add-contact picker below.
        filter.Text = "dav";

        // "Добавить контакт" starts from the search text and follows the chosen person.
        Ux.Click(Ux.Named<Button>(window, "Добавить контакт…"));
        // The picker opens with results already found from the seeded text.
        await Ux.Until(() => Ux.Open<ContactPicker>() is { } open && Ux.Named<ListBox>(open, "Найденные контакты").ItemCount > 0, what: "picker results");
        var picker = Ux.Open<ContactPicker>()!;
        Ux.Named<ListBox>(picker, "Найденные контакты").SelectedIndex = 0;
        Ux.Click(Ux.Named<Button>(picker, "Подписаться"));
        // Follows reads the site's follow set directly, under its lock.
        await Ux.Until(() => site.Follows("alice", "dave"), what: "follow");

        // Now mutual, Dave is a friend; a local name replaces his nickname.
        filter.Text = "";
        // An empty search with Enter returns the list to the roster.
        filter.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await ContactMenu(window, "Давид Орлов", "Переименовать у себя…");
        await Ux.Answer("Имя контакта на этом компьютере", "Сохранить", dialog => Ux.All<TextBox>(dialog).First().Text = "Дэйв");
        // Rows are matched by the shown name, so the alias row appearing proves the rename.
        await Ux.Until(() => Row(window, "Дэйв") is not null, what: "alias");

        await ContactMenu(window, "Дэйв", "Игнорировать…");
        await Ux.Answer("Заблокировать контакт?", "Заблокировать");
        // Blocking removes the contact from the roster.
        await Ux.Until(() => Row(window, "Дэйв") is null, what: "blocked contact gone");
        await Ux.OpenMenu(Ux.Named<Button>(window, "Меню"));
        Ux.Pick("Заблокированные…");
        // The blocked view reuses the same list, so Row finds the blocked contact there.
        await Ux.Until(() => Row(window, "Дэйв") is not null, what: "blocked list");
        List(window).SelectedItem = Row(window, "Дэйв");
        Ux.Click(Ux.All<Button>(window).First(button => button.Content as string == "Разблокировать…"));
        await Ux.Answer("Разблокировать контакт", "Разблокировать");
        // With the only blocked contact released, the list is empty and shows its empty-list text.
        await Ux.Until(() => Row(window, "Дэйв") is null && Ux.Shows(window, "Заблокированных нет."), what: "unblocked");
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheContactMenuOpensTheArchiveAndAMentionInTheConversation()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var chat = await bob.StartChat("alice", None);
        // This post is what the archive must show later.
        await bob.Post(chat.Id, new SendRequest("Слово для архива", "r-1", "", 0, 0, null, null), None);
        var window = await SignInTests.SignedIn(site, "alice");
        await ContactMenu(window, "Борис Смирнов", "Архив сообщений");
        await Ux.Until(() => Ux.Open<ArchiveWindow>() is { } archive && Ux.Shows(archive, "Слово для архива"), what: "archive");
        Ux.Open<ArchiveWindow>()!.Close();

        await ContactMenu(window, "Борис Смирнов", "Упомянуть контакт…");
        // Mentioning opens the conversation with Bob, with a picker over it.
        await Ux.Until(() => Ux.Open<ContactPicker>() is not null && Ux.Open<ChatWindow>() is not null, what: "picker in the conversation");
        var picker = Ux.Open<ContactPicker>()!;
        var query = Ux.Named<TextBox>(picker, "Логин или имя");
        query.Text = "carol";
        query.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Ux.Until(() => Ux.Named<ListBox>(picker, "Найденные контакты").ItemCount > 0, what: "search results");
        Ux.Named<ListBox>(picker, "Найденные контакты").SelectedIndex = 0;
        Ux.Click(Ux.Named<Button>(picker, "Вставить @логин"));
        // Inserting puts the chosen login, prefixed with @, into the conversation's message box.
        await Ux.Until(() => Ux.Named<TextBox>(Ux.Open<ChatWindow>()!, "Текст сообщения").Text == "@carol", what: "mention");
        window.Close();
    }
}
