using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelvaRen;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TormebexServer;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(BelvaRen.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvaRen.Tests;

public sealed class TestApp : Application
{
    public override void Initialize() => Ui.AddTheme(this);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>The server stand-in, started in-process on a free loopback port with a fresh seed.</summary>
sealed class Site : IAsyncDisposable
{
    WebApplication app;
    public string Url { get; }
    internal StubState State => app.Services.GetRequiredService<StubState>();

    Site(WebApplication app)
    {
        this.app = app;
        Url = app.Urls.First().TrimEnd('/') + "/";
    }

    public static async Task<Site> Start()
    {
        var app = TormebexStub.Build("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json"));
        await app.StartAsync();
        return new Site(app);
    }

    /// <summary>Stops answering, as a server that is down.</summary>
    public Task Stop() => app.StopAsync();

    /// <summary>Starts again on the same address with the same state.</summary>
    public async Task Restart()
    {
        var state = State;
        await app.DisposeAsync();
        app = TormebexStub.Build(Url, "", state);
        await app.StartAsync();
    }

    public bool Connected(string handle)
    {
        string id;
        lock (State.Gate) id = State.ByHandle(handle)!.Id;
        return app.Services.GetRequiredService<Hub>().Connected(id);
    }

    public bool Follows(string from, string to)
    {
        lock (State.Gate) return State.Follows.Contains((State.ByHandle(from)!.Id, State.ByHandle(to)!.Id));
    }

    /// <summary>
    /// Opens an account's event socket and returns once it is connected; the task handed back ends
    /// with the socket.
    /// </summary>
    internal static async Task<Task> Connect(TormebexApi api, CancellationToken stop, Action<string, string?>? received = null,
        Func<string[]>? watched = null, Action<Dictionary<string, ProfilePresence>>? presence = null)
    {
        var connected = new TaskCompletionSource();
        var watching = api.Watch(() => connected.TrySetResult(), received ?? ((_, _) => { }), stop, watched, presence);
        await connected.Task;
        return watching.ContinueWith(_ => { });
    }

    /// <summary>A client signed in as a seed account.</summary>
    internal async Task<TormebexApi> SignIn(string handle)
    {
        var api = new TormebexApi(Url);
        var step = await api.Login(handle, handle + "-pass", CancellationToken.None);
        if (step.Account is null) await api.VerifyCode(step.Challenge!, "246810", CancellationToken.None);
        return api;
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

static class Ux
{
    /// <summary>Runs the UI until the condition holds, failing after the timeout.</summary>
    public static async Task Until(Func<bool> condition, int timeout = 15000, string? what = null)
    {
        var deadline = Environment.TickCount64 + timeout;
        while (!condition())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException("Timed out waiting for " + (what ?? "the UI"));
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    /// <summary>As Until, for a condition that asks the server.</summary>
    public static async Task Until(Func<Task<bool>> condition, string what)
    {
        var deadline = Environment.TickCount64 + 15000;
        while (!await condition())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    public static IEnumerable<T> All<T>(Visual root) where T : Visual =>
        root.GetSelfAndVisualDescendants().OfType<T>().Concat(root is ILogical logical ? logical.GetLogicalDescendants().OfType<T>() : []).Distinct();

    public static T Named<T>(Visual root, string name) where T : Control =>
        All<T>(root).First(control => AutomationProperties.GetName(control) == name);

    public static T? Find<T>(Visual root, string name) where T : Control =>
        All<T>(root).FirstOrDefault(control => AutomationProperties.GetName(control) == name && control.IsEffectivelyVisible);

    public static bool Shows(Visual root, string text) =>
        All<TextBlock>(root).Any(block => block.IsEffectivelyVisible && (block.Text ?? "").Contains(text));

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static readonly List<Window> opened = [];

    static Ux()
    {
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (window, _) => opened.Add((Window)window!));
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (window, _) => opened.Remove((Window)window!));
        MenuBase.OpenedEvent.AddClassHandler(typeof(ContextMenu), (menu, _) => Menu = (ContextMenu)menu!);
    }

    /// <summary>Closes what an earlier test left open, so each test starts from no windows and no menu.</summary>
    public static void Reset()
    {
        Menu?.Close();
        Menu = null;
        foreach (var window in opened.ToArray()) window.Close();
        opened.Clear();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The last opened window of the type that is still open.</summary>
    public static T? Open<T>() where T : Window => opened.OfType<T>().LastOrDefault();

    public static Window? Dialog(string title) => opened.LastOrDefault(window => window.Title == title);

    /// <summary>Clicks the named key of the open dialog with that title.</summary>
    public static async Task Answer(string title, string key, Action<Window>? fill = null)
    {
        await Until(() => opened.Any(window => window.Title == title), what: title);
        var dialog = Dialog(title)!;
        fill?.Invoke(dialog);
        Click(Named<Button>(dialog, key));
    }

    /// <summary>Clicks the menu item with that header, searching nested items too.</summary>
    public static void Choose(IEnumerable<object?> items, string header)
    {
        var item = Flatten(items).First(item => item.Header as string == header);
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>Clicks a key that opens a context menu and waits for that menu, never an earlier one.</summary>
    public static async Task OpenMenu(Button key)
    {
        Menu = null;
        Click(key);
        await Until(() => Menu is { IsOpen: true }, what: "menu");
    }

    /// <summary>Raises a context request on a control, as a right click does, and waits for the menu.</summary>
    public static async Task OpenContextMenu(Control control)
    {
        Menu = null;
        control.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent, Source = control });
        await Until(() => Menu is { IsOpen: true }, what: "context menu");
    }

    /// <summary>Chooses an item of the open context menu and closes the menu, as a click on it does.</summary>
    public static void Pick(string header)
    {
        var menu = Menu!;
        Choose(menu.Items, header);
        menu.Close();
    }

    static IEnumerable<MenuItem> Flatten(IEnumerable<object?> items) =>
        items.OfType<MenuItem>().SelectMany(item => Flatten(item.Items).Prepend(item));

    /// <summary>The last context menu opened anywhere.</summary>
    public static ContextMenu? Menu { get; private set; }


}
