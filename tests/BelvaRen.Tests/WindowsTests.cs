/*
 * Exercises the secondary windows that open from the contact list, with each test starting its own
 * Site and signing in through SignInTests.SignedIn. Menu opens the window's menu button and picks
 * an item by its text. Most tests then wait for a dialog found by its title and check the text it
 * shows. Several tests reuse one state directory across two windows to prove that a setting
 * outlives the first window. Some tests change the site's shared State under its Gate lock to set
 * up birthdays or news before the client asks for them.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using BelvaRen;
using LostikPreview;

namespace BelvaRen.Tests;

/// <summary>The other windows the contact list opens: settings, colours, birthdays, weather, news, update, profile, about.</summary>
public class WindowsTests
{
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// OpenMenu is awaited before Pick, so the item is looked for only after the menu has been
    /// opened.
    /// </summary>
    static async Task Menu(Window window, string item)
    {
        await Ux.OpenMenu(Ux.Named<Button>(window, "Меню"));
        Ux.Pick(item);
    }

    [AvaloniaFact]
    public async Task SettingsAreSavedAndTheTestNoticeShows()
    {
        await using var site = await Site.Start();
        var state = Directory.CreateTempSubdirectory().FullName;
        var window = await SignInTests.SignedIn(site, "alice", state);
        await Menu(window, "Настройки программы…");
        await Ux.Until(() => Ux.Dialog("Настройки программы") is not null, what: "settings");
        var settings = Ux.Dialog("Настройки программы")!;
        Ux.Click(Ux.Named<Button>(settings, "Проверить уведомление"));
        // The test notice appears as its own MessageNotice window, separate from the settings
        // dialog. It only needs to show the sample text.
        await Ux.Until(() => Ux.Open<MessageNotice>() is { } notice && Ux.Shows(notice, "Это пробное уведомление."), what: "test notice");
        Ux.Named<CheckBox>(settings, "Отправлять сообщение по Enter").IsChecked = false;
        Ux.Click(Ux.Named<Button>(settings, "Сохранить"));
        window.Close();

        // This sign-in uses the same state directory, so the second window reads back the
        // unchecked Enter option. The chat then advertises Ctrl+Enter as the send key instead.
        window = await SignInTests.SignedIn(site, "alice", state);
        var chat = await ChatTests.Open(window, "Борис Смирнов");
        await Ux.Until(() => Ux.Shows(chat, "Ctrl+Enter — отправить"), what: "kept setting");
        window.Close();
    }

    [AvaloniaFact]
    public async Task AColourPresetOrTheSliderRecoloursAndIsKeptAfterARestart()
    {
        await using var site = await Site.Start();
        var state = Directory.CreateTempSubdirectory().FullName;
        var window = await SignInTests.SignedIn(site, "alice", state);
        try
        {
            Ux.Click(Ux.Named<Button>(window, "Настройки цвета"));
            await Ux.Until(() => Ux.Dialog("Настройки цвета") is not null, what: "colours");
            var colours = Ux.Dialog("Настройки цвета")!;
            // This brush is fetched before any change and parsed from "#907ca6". The assertions
            // below show that this same brush object takes a new colour whenever the hue changes.
            var brush = Ui.Brush("#907ca6");
            Ux.Click(Ux.Named<Button>(colours, "Зелёный"));
            // The test expects the green preset to set the shared ThemeTone hue to 104.
            Assert.Equal(104, ThemeTone.Hue);
            Assert.NotEqual(Avalonia.Media.Color.Parse("#907ca6"), ((Avalonia.Media.SolidColorBrush)brush).Color);
            // Two slider positions give two hues from the track; the last one is saved.
            var slider = Ux.Named<Slider>(colours, "Оттенок окна");
            // The hue and colour at this position are captured before the second move. The
            // assertion then expects 90 here and 270 after moving to 132, with the brush colour
            // different between the two.
            slider.Value = 44;
            var (hue, colour) = (ThemeTone.Hue, ((Avalonia.Media.SolidColorBrush)brush).Color);
            slider.Value = 132;
            Assert.Equal((90, 270), (hue, ThemeTone.Hue));
            Assert.NotEqual(colour, ((Avalonia.Media.SolidColorBrush)brush).Color);
            Ux.Click(Ux.Named<Button>(colours, "Сохранить"));
            window.Close();
            // ThemeTone is static, so the hue is reset before the new window is built. The 270
            // read back afterwards can then only come from the colours saved in the state
            // directory. The finally block resets the hue again so later tests start from the
            // default.
            ThemeTone.Apply(ThemeTone.DefaultHue);
            window = new DirectoryWindow(site.Url, state);
            Assert.Equal(270, ThemeTone.Hue);
            window.Close();
        }
        finally { ThemeTone.Apply(ThemeTone.DefaultHue); }
    }

    [AvaloniaFact]
    public async Task AFriendsBirthdayShowsItsPopupDetailsAndGreetingAndTheOwnDateIsSaved()
    {
        await using var site = await Site.Start();
        var today = DateTime.Today;
        // The birthday is set to today's day and month under the Gate lock. When the friend "bob"
        // signs in, the client then has a birthday to show straight away.
        lock (site.State.Gate) site.State.ByHandle("alice")!.Birthday = new(today.Day, today.Month, 1990);
        var window = await SignInTests.SignedIn(site, "bob");
        await Ux.Until(() => Ux.Open<BirthdayPopup>() is not null, what: "birthday popup");
        Ux.Click(Ux.Named<Button>(Ux.Open<BirthdayPopup>()!, "День рождения: Алиса Петрова"));
        await Ux.Until(() => Ux.Open<BirthdayDetails>() is not null, what: "details");
        Ux.Click(Ux.Named<Button>(Ux.Open<BirthdayDetails>()!, "Открытка"));
        await Ux.Answer("Открытка", "В диалог");
        await Ux.Until(() => Ux.Open<ChatWindow>() is { } chat && Ux.Named<TextBox>(chat, "Текст сообщения").Text == "С днём рождения, Алиса Петрова!", what: "greeting draft");

        await Menu(window, "Настроить…");
        await Ux.Until(() => Ux.Dialog("Дни рождения") is not null, what: "birthday settings");
        var settings = Ux.Dialog("Дни рождения")!;
        (Ux.Named<NumericUpDown>(settings, "День рождения").Value, Ux.Named<NumericUpDown>(settings, "Месяц рождения").Value) = (31, 2);
        Ux.Click(Ux.Named<Button>(settings, "Сохранить"));
        await Ux.Until(() => Ux.Shows(settings, "Проверьте дату."), what: "impossible date refused");
        Ux.Named<NumericUpDown>(settings, "День рождения").Value = 29;
        Ux.Click(Ux.Named<Button>(settings, "Сохранить"));
        // The saved date is checked on the server side under the lock. The day and month are
        // stored with a null year because the dialog sets no year.
        await Ux.Until(() => { lock (site.State.Gate) return site.State.ByHandle("bob")!.Birthday == new TormebexServer.BirthdayDate(29, 2, null); }, what: "saved date");
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheWeatherWindowFindsACityKeepsItAndReportsAnUnknownOne()
    {
        await using var site = await Site.Start();
        // BELVAREN_WEATHER points the weather lookups at this test's site URL. The first wait
        // expects a default city to load by itself, shown by the wind line.
        Environment.SetEnvironmentVariable("BELVAREN_WEATHER", site.Url);
        var state = Directory.CreateTempSubdirectory().FullName;
        var window = await SignInTests.SignedIn(site, "alice", state);
        await Menu(window, "Погода…");
        await Ux.Until(() => Ux.Dialog("Погода") is { } open && Ux.Shows(open, "Ветер:"), what: "default city");
        var weather = Ux.Dialog("Погода")!;
        var query = Ux.All<TextBox>(weather).First();
        query.Text = "Казань";
        // The search starts from an Enter key-down event raised directly on the query box rather
        // than from a button.
        query.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Ux.Until(() => Ux.Shows(weather, "Казань") && Ux.Shows(weather, "°C"), what: "forecast");
        weather.Close();
        await Menu(window, "Погода…");
        // Reopening the dialog must show the previously found city already in the box, with its
        // forecast loaded.
        await Ux.Until(() => Ux.Dialog("Погода") is { } open && Ux.All<TextBox>(open).First().Text == "Казань" && Ux.Shows(open, "Ветер:"), what: "kept city");
        weather = Ux.Dialog("Погода")!;
        query = Ux.All<TextBox>(weather).First();
        query.Text = "Атлантида";
        query.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // An unknown city name produces a not-found message instead of a forecast.
        await Ux.Until(() => Ux.Shows(weather, "Город не найден."), what: "unknown city");
        window.Close();
    }

    [AvaloniaFact]
    public async Task NewsPagesAndFallsBackToTheAnnouncementAndNoUpdateIsOfferedHere()
    {
        await using var site = await Site.Start();
        var window = await SignInTests.SignedIn(site, "alice");
        await Menu(window, "Новости Tormebex…");
        await Ux.Until(() => Ux.Dialog("Новости Lostik") is { } open && Ux.Shows(open, "Новая версия клиента"), what: "first news");
        var news = Ux.Dialog("Новости Lostik")!;
        var older = Ux.Named<Button>(news, "Раньше");
        Ux.Click(older);
        await Ux.Until(() => Ux.Shows(news, "Дни рождения"), what: "second item");
        // An older page that fails to load says so and can be asked for again.
        await site.Stop();
        Ux.Click(older);
        await Ux.Until(() => Ux.Shows(news, "Не удалось загрузить новости.") && older.IsEnabled, what: "paging error");
        await site.Restart();
        Ux.Click(older);
        await Ux.Until(() => Ux.Shows(news, "Добро пожаловать"), what: "last page");
        Ux.Click(Ux.Named<Button>(news, "Новее"));
        await Ux.Until(() => Ux.Shows(news, "Дни рождения"), what: "back");
        news.Close();

        // An older page with nothing new keeps the item shown.
        await Menu(window, "Новости Tormebex…");
        await Ux.Until(() => Ux.Dialog("Новости Lostik") is { } again && Ux.Shows(again, "Новая версия клиента"), what: "news again");
        news = Ux.Dialog("Новости Lostik")!;
        older = Ux.Named<Button>(news, "Раньше");
        // Removing the item at index 2 makes the page after the second item come back empty. The
        // second click asks for that empty page.
        lock (site.State.Gate) site.State.News.RemoveAt(2);
        Ux.Click(older);
        Ux.Click(older);
        // The empty page comes back from the loopback stand-in well within this pause.
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        // An empty older page keeps the current item on screen and disables the older button.
        Assert.True(Ux.Shows(news, "Дни рождения") && !older.IsEnabled);
        news.Close();

        // With every news item cleared, the news window falls back to the announcement text.
        lock (site.State.Gate) site.State.News.Clear();
        await Menu(window, "Новости Tormebex…");
        await Ux.Until(() => Ux.Dialog("Новости Lostik") is { } open && Ux.Shows(open, "Плановые работы"), what: "announcement");
        Ux.Dialog("Новости Lostik")!.Close();

        await Menu(window, "Обновление…");
        // No update is offered against this site, so the update dialog reports that there are
        // none.
        await Ux.Until(() => Ux.Dialog("Обновление BelvaRen") is { } open && Ux.Shows(open, "Обновлений нет"), what: "no update");
        window.Close();
    }

    [AvaloniaFact]
    public async Task AProfileOpensWithItsDetailsAndWriteOpensTheConversationAndAboutShowsTheVersion()
    {
        await using var site = await Site.Start();
        var window = await SignInTests.SignedIn(site, "alice");
        await ContactListTests.ContactMenu(window, "Борис Смирнов", "Анкета");
        // The profile is opened through the contact's context menu, and the profile window's write
        // button opens the conversation with that contact.
        await Ux.Until(() => Ux.Open<ProfileWindow>() is { } open && Ux.Shows(open, "Фотограф."), what: "profile");
        Ux.Click(Ux.Named<Button>(Ux.Open<ProfileWindow>()!, "Написать"));
        await Ux.Until(() => Ux.Open<ChatWindow>() is { } chat && Ux.Shows(chat, "Борис Смирнов"), what: "conversation");
        // Calls stay hidden where the Windows call worker is missing.
        Assert.Null(Ux.Find<Button>(Ux.Open<ChatWindow>()!, "Голосовой звонок"));

        await Menu(window, "О программе…");
        // The About dialog must show the version text taken from DesktopUpdate.VersionText.
        await Ux.Until(() => Ux.Dialog("О программе") is { } about && Ux.Shows(about, "Версия " + DesktopUpdate.VersionText), what: "about");
        window.Close();
    }
}
