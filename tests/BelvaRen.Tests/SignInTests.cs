/*
 * Drives the sign-in screen of a fresh DirectoryWindow in a headless Avalonia session, with each
 * test starting its own Site. The other test classes reuse SignedIn to reach the contact list: it
 * fills the login and password boxes, clicks the sign-in button, and answers the extra code step
 * only for the handle "carol". It then waits until the window title carries the handle.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BelvaRen;

namespace BelvaRen.Tests;

/// <summary>The sign-in screen as the program builds it, against the server stand-in.</summary>
public class SignInTests
{
    /// <summary>
    /// Each seed password is the handle followed by "-pass". Passing a stateDir lets a later
    /// sign-in reuse what an earlier window saved; without one, every call gets a new empty temp
    /// directory.
    /// </summary>
    internal static async Task<DirectoryWindow> SignedIn(Site site, string handle, string? stateDir = null)
    {
        Ux.Reset();
        var window = new DirectoryWindow(site.Url, stateDir ?? Directory.CreateTempSubdirectory().FullName);
        window.Show();
        // The screen is built asynchronously after Show, so the helper waits for the login box
        // before it types anything.
        await Ux.Until(() => Ux.Find<TextBox>(window, "Логин") is not null, what: "sign-in screen");
        Ux.Named<TextBox>(window, "Логин").Text = handle;
        Ux.Named<TextBox>(window, "Пароль").Text = handle + "-pass";
        Ux.Click(Ux.Named<Button>(window, "Войти"));
        if (handle == "carol")
        {
            await Ux.Until(() => Ux.Find<TextBox>(window, "Код") is not null, what: "code field");
            Ux.Named<TextBox>(window, "Код").Text = "246810";
            Ux.Click(Ux.Named<Button>(window, "Подтвердить"));
        }
        // A signed-in window is recognised only by its title, for example "BelvaRen · @alice" for
        // the handle "alice". The wait fails with "contact list" if sign-in never finishes.
        await Ux.Until(() => window.Title == "BelvaRen · @" + handle, what: "contact list");
        return window;
    }

    [AvaloniaFact]
    public async Task ASeedAccountSignsInSeesItsFriendsAndSignsOut()
    {
        await using var site = await Site.Start();
        var window = await SignedIn(site, "alice");
        await Ux.Until(() => Ux.Shows(window, "Борис Смирнов") && Ux.Shows(window, "Карина Лебедева"), what: "friends");
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnAccountWithACodeGetsInWithItsCode()
    {
        await using var site = await Site.Start();
        var window = await SignedIn(site, "carol");
        await Ux.Until(() => Ux.Shows(window, "Алиса Петрова"), what: "friend");
        window.Close();
    }

    [AvaloniaFact]
    public async Task EmptyFieldsAndAWrongPasswordAreReported()
    {
        await using var site = await Site.Start();
        Ux.Reset();
        var window = new DirectoryWindow(site.Url, Directory.CreateTempSubdirectory().FullName);
        window.Show();
        await Ux.Until(() => Ux.Find<TextBox>(window, "Логин") is not null);
        // Both boxes are still empty here, so this click must produce the empty-fields message
        // before a wrong password is tried at all.
        Ux.Click(Ux.Named<Button>(window, "Войти"));
        await Ux.Until(() => Ux.Shows(window, "Введите логин и пароль."), what: "empty fields message");
        Ux.Named<TextBox>(window, "Логин").Text = "alice";
        Ux.Named<TextBox>(window, "Пароль").Text = "wrong";
        Ux.Click(Ux.Named<Button>(window, "Войти"));
        await Ux.Until(() => Ux.Shows(window, "Неверный логин или пароль."), what: "wrong password message");
        // The title keeps its plain form with no handle, which shows that the rejected password
        // did not sign the window in.
        Assert.Equal("BelvaRen", window.Title);
        window.Close();
    }
}
