/*
 * Checks the command line before starting Avalonia, then builds the main contact list window from
 * the same arguments once the desktop lifetime is ready.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace BelvaRen;

/// <summary>
/// The start: reads the arguments a new build is given by DesktopUpdate.Launch
/// (--server, --state-dir, --wait-for-pid), applies the theme and opens the contact list window.
/// </summary>
internal sealed class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Without a server the program prints usage and exits with code 2, before any window or
        // theme is created.
        if (Argument(args, "--server") is null)
        {
            Console.Error.WriteLine("BelvaRen --server <site address> [--state-dir <folder>] [--wait-for-pid <pid>]");
            return 2;
        }
        return AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Returns the word after the flag, or null when the flag is missing or is the last argument.
    /// Example: ["--server"] gives null.
    /// </summary>
    static string? Argument(string[] args, string name) =>
        Array.IndexOf(args, name) is var index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;

    public override void Initialize() => Ui.AddTheme(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? [];
            // Runs before the window is built, so the new window opens only after this call
            // returns.
            if (Argument(args, "--wait-for-pid") is { } pid) DesktopUpdate.WaitForPrevious(pid);
            // The null-forgiving read relies on Main having already refused to start without
            // --server.
            desktop.MainWindow = new DirectoryWindow(Argument(args, "--server")!, Argument(args, "--state-dir"), showTray: true);
            desktop.MainWindow.Show();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
