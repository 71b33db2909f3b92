namespace TimeLinkLauncher;

using System;
using System.Linq;
using TimeLinkLauncher.Core;

/// <summary>
/// The start: which file this launcher runs from, where its home is, and the lock that keeps one launcher per home.
/// Set up by <see cref="App.Main"/> before any window.
/// </summary>
public static class Program
{
    static InstanceLock? held;
    static IDisposable? watching;

    public static LauncherHome Home { get; private set; } = null!;

    public static LauncherLayout Layout { get; private set; } = null!;

    /// <summary>
    /// Answers the command lines that need no window (<c>--self-check</c>, <c>--rollback</c>) and a second start,
    /// which pokes the first launcher and ends; the exit code, or null when the window is to open.
    /// </summary>
    public static int? Start(string[] args, Action poked)
    {
        var platform = Platforms.Current;
        Layout = LauncherLayout.Current(platform);
        if (args.Contains("--self-check"))
        {
            Console.WriteLine(SelfUpdate.CheckLine(SelfUpdate.OwnTag()));
            return 0;
        }
        if (Layout.File is { } file)
        {
            if (args.Contains("--rollback"))
            {
                var back = SelfUpdate.Rollback(file, platform);
                Console.WriteLine(back ? "The launcher before the last update is back." : "There is no launcher to roll back to.");
                return back ? 0 : 1;
            }
            // An update cut short is tidied before anything else runs from this file.
            if (SelfUpdate.Recover(file) is { } told) Console.WriteLine(told);
        }

        // Windows: the installer's two jobs, each through the current user's registry and links.
        if (OperatingSystem.IsWindows() && (args.Contains("--install") || args.Contains("--uninstall")))
        {
            var at = InstallPlaces.Of();
            if (args.Contains("--install"))
                Console.WriteLine(Installer.Install(Environment.ProcessPath!, SelfUpdate.OwnTag(), at, new WindowsUserRegistry(), new WindowsShortcutMaker()));
            else
                Console.WriteLine(Installer.Uninstall(at, new WindowsUserRegistry(), new WindowsShortcutMaker(), deleteData: false, [], Environment.ProcessPath));
            return 0;
        }

        Home = LauncherHome.Resolve(platform, layout: Layout);
        held = InstanceLock.TryAcquire(Home.Root, platform);
        if (held is null)
        {
            // Another launcher has this home: it is asked to show itself, and this one ends.
            InstanceLock.Poke(Home.Root);
            return 0;
        }
        watching = InstanceLock.Watch(Home.Root, poked);
        return null;
    }

    /// <summary>Lets another launcher take this home, as the one started after an update does.</summary>
    public static void ReleaseLock()
    {
        watching?.Dispose();
        watching = null;
        held?.Dispose();
        held = null;
    }
}
