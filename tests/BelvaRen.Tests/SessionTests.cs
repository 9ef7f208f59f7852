/*
 * Covers the ways a session ends: signing out, the site dropping it, and closing the program. It
 * also covers what a conversation carries besides text. Bob's API client does the setup: uploads
 * within and beyond the size limit, a slowly sent body, posts with attachments and a new avatar.
 * Alice's window then shows these, her archive searches them, and server-side effects are checked
 * by reading the site's state under its lock.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using BelvaRen;
using SkiaSharp;

namespace BelvaRen.Tests;

/// <summary>Leaving a session, and what a session carries besides text: the archive and attachments.</summary>
public class SessionTests
{
    static readonly CancellationToken None = CancellationToken.None;

    [AvaloniaFact]
    public async Task SignOutAndARejectedSessionReturnToTheSignInScreen()
    {
        await using var site = await Site.Start();
        var window = await SignInTests.SignedIn(site, "alice");
        await Ux.OpenMenu(Ux.Named<Button>(window, "Меню"));
        Ux.Pick("Выйти из аккаунта");
        // Signing out brings the window back to the app's own title and its login field.
        await Ux.Until(() => window.Title == "BelvaRen" && Ux.Find<TextBox>(window, "Логин") is not null, what: "sign-in screen");
        // The session is removed on the site as well.
        lock (site.State.Gate) Assert.Empty(site.State.Sessions);

        window = await SignInTests.SignedIn(site, "alice");
        // The site drops the session; the next request, a search here, is refused and the window
        // asks to sign in again.
        lock (site.State.Gate) site.State.Sessions.Clear();
        var filter = Ux.All<TextBox>(window).First(box => box.PlaceholderText == "Поиск контактов");
        filter.Text = "dave";
        filter.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // The refused search sends the window back to sign-in with a notice, within a 20-second
        // limit.
        await Ux.Until(() => Ux.Find<TextBox>(window, "Логин") is not null && Ux.Shows(window, "Сеанс завершён. Войдите снова."), 20000, "rejected session");
        window.Close();
    }

    [AvaloniaFact]
    public async Task ClosingTheProgramEndsTheSessionAndItsWindows()
    {
        await using var site = await Site.Start();
        var window = await SignInTests.SignedIn(site, "alice");
        var chat = await ChatTests.Open(window, "Борис Смирнов");
        await Ux.Until(() => site.Connected("alice"), what: "socket");
        await Ux.OpenMenu(Ux.Named<Button>(window, "Меню"));
        Ux.Pick("Закрыть программу");
        // Closing the program hides both windows and drops the event socket.
        await Ux.Until(() => !window.IsVisible && !chat.IsVisible && !site.Connected("alice"), what: "closed");
    }

    /// <summary>
    /// A solid-colour PNG of the given size, so that image uploads and their downloads can be
    /// compared byte for byte.
    /// </summary>
    static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.OrangeRed);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    [AvaloniaFact]
    public async Task AttachmentsAreShownAndTheArchiveFindsAWord()
    {
        await using var site = await Site.Start();
        using var bob = await site.SignIn("bob");
        var me = await bob.CurrentAccount(None);
        var conversation = (await bob.StartChat("alice", None)).Id;
        var image = await bob.Upload(new MemoryStream(Png(64, 48)), "закат.png", "post", me.Id, None);
        var file = await bob.Upload(new MemoryStream("отчёт"u8.ToArray()), "отчёт.txt", "file", me.Id, None);
        // The PNG upload counts as an image and the text file does not.
        Assert.Equal((true, false), (image.IsImage, file.IsImage));
        // A 3 MiB body is refused with the too_large error code.
        Assert.Equal("too_large", (await Assert.ThrowsAsync<ApiError>(() => bob.Upload(new MemoryStream(new byte[3 * 1024 * 1024]), "big.bin", "file", me.Id, None))).Message);
        // A body that takes longer than 12 s to send, as over a slow uplink, still arrives.
        var uplink = new System.IO.Pipelines.Pipe();
        var slow = bob.Upload(uplink.Reader.AsStream(), "медленно.png", "post", me.Id, None);
        var png = Png(64, 48);
        // Chunks of png.Length / 13 + 1 bytes give at most 13 chunks, each followed by a
        // one-second pause, so the body takes up to about 13 seconds to arrive.
        foreach (var part in png.Chunk(png.Length / 13 + 1))
        {
            await uplink.Writer.WriteAsync(part);
            await Task.Delay(1000);
        }
        await uplink.Writer.CompleteAsync();
        // The slowly sent image downloads unchanged.
        Assert.Equal(png, await bob.Download((await slow).Id, None));
        await bob.Post(conversation, new SendRequest("Смотри, какой закат", "a-1", me.Id, 0, 0, [image.Id, file.Id], null), None);
        // Three plain messages, which the archive search below must filter out.
        for (var i = 0; i < 3; i++)
            await bob.Post(conversation, new SendRequest($"Просто сообщение {i}", $"a-{i + 2}", me.Id, 0, 0, null, null), None);

        // Bob's new photo is what Alice's chat shows beside the messages.
        var photo = await bob.Upload(new MemoryStream(Png(90, 90)), "я.png", "avatar", me.Id, None);
        // The avatar change returns a media path on the site.
        Assert.StartsWith("/api/v1/media/", (await bob.ChangeAvatar(photo.Id, None)).AvatarUrl);
        var window = await SignInTests.SignedIn(site, "alice");
        var chat = await ChatTests.Open(window, "Борис Смирнов");
        // Exactly one image bitmap 180 pixels wide is taken as the peer portrait, distinct from
        // the 64×48 attachment.
        await Ux.Until(() => Ux.All<Image>(chat).Count(image => image.Source is Avalonia.Media.Imaging.Bitmap { PixelSize.Width: 180 }) == 1, what: "peer portrait");
        await Ux.Until(() => Ux.Find<Button>(chat, "Открыть изображение") is not null && Ux.Find<Button>(chat, "Открыть вложение отчёт.txt") is not null, what: "attachments");
        // Compared against a freshly encoded copy of the same 64×48 picture.
        Assert.Equal(Png(64, 48), await bob.Download(image.Id, None));

        await Ux.OpenMenu(Ux.Named<Button>(chat, "Меню"));
        Ux.Pick("Архив сообщений");
        await Ux.Until(() => Ux.Open<ArchiveWindow>() is { } open && Ux.Shows(open, "Просто сообщение 2"), what: "archive");
        var archive = Ux.Open<ArchiveWindow>()!;
        var query = Ux.All<TextBox>(archive).First();
        query.Text = "закат";
        Ux.Click(Ux.Named<Button>(archive, "Найти"));
        // The search keeps the message that contains the word and drops the three plain ones.
        await Ux.Until(() => Ux.Shows(archive, "Смотри, какой закат") && !Ux.Shows(archive, "Просто сообщение"), what: "search results");
        window.Close();
    }
}
