using System.IO;
using System.Text;

namespace TimeLinkLauncher.Core;

/// <summary>
/// Launcher shortcuts, as the desktop expects them: an installed launcher puts one
/// in the operating system's own place. On Linux that is a freedesktop .desktop file.
/// </summary>
public static class Shortcuts
{
    public const string Name = "timeLink";

    /// <summary>What the application menu names the launcher — not <see cref="Name"/>, which is its folder.</summary>
    public const string LauncherEntryName = "timeLink-launcher";

    /// <summary>A shortcut that plays the game.</summary>
    /// <param name="launcher">The launcher's own executable.</param>
    /// <param name="folder">A versions.64 folder the shortcut is tied to; null points at the newest version found.</param>
    /// <param name="icon">An absolute path, when an asset has been extracted; null writes no icon.</param>
    public static string DesktopEntry(string launcher, string? folder, string? icon)
    {
        var s = new StringBuilder();
        s.Append("[Desktop Entry]\nType=Application\nName=").Append(Name).Append('\n');
        s.Append("Comment=timeLink\n");
        s.Append("Exec=").Append(Quote(launcher)).Append(" --play");
        if (folder != null) s.Append(' ').Append(Quote(folder));
        s.Append('\n');
        if (folder != null) s.Append("Path=").Append(folder).Append('\n');
        if (icon != null) s.Append("Icon=").Append(icon).Append('\n');
        s.Append("Terminal=false\nCategories=Game;\n");
        return s.ToString();
    }

    /// <summary>
    /// The freedesktop value-quoting some command lines are stored with: argv[0] first, one level of quoting, and a path or
    /// a word with a space in it inside quotes. Backslash, double quote, dollar and backtick are escaped, each with its own
    /// backslash, because the same text's second reading — the desktop's own, after its word-splitting — is one level away
    /// from this one. A space in the path is the bug the old desktop shortcut had; a second level is the next one.
    /// </summary>
    public static string Quote(string arg)
    {
        var s = new StringBuilder("\"");
        foreach (var c in arg)
            switch (c)
            {
                // Each escape is doubled for the two readings: a quote becomes \\" in the file.
                case '"' or '$' or '`': s.Append("\\\\").Append(c); break;
                // One backslash becomes four: two per level of unescaping.
                case '\\': s.Append("\\\\\\\\"); break;
                case '%': s.Append("%%"); break; // freedesktop's own doubling; nothing placeholds here
                default: s.Append(c); break;
            }
        return s.Append('"').ToString();
    }

    /// <summary>Where an entry goes and where an application's goes, by the desktop's own rules (the XDG variables, else home).</summary>
    public static (string Desktop, string Applications) LinuxPaths(Func<string, string?>? getenv = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;
        var home = LauncherHome.Home(getenv);
        var data = getenv("XDG_DATA_HOME") is { Length: > 0 } x ? x : Path.Combine(home, ".local", "share");
        return (Path.Combine(home, "Desktop", "timeLink.desktop"), Path.Combine(data, "applications", "timeLink.desktop"));
    }

    /// <summary>Write an entry in the places the desktop looks for what the application menu offers (<see cref="LinuxPaths"/>).</summary>
    public static void WriteLinux(string launcher, string? folder, bool desktop, bool menu, string? icon = null, Func<string, string?>? getenv = null)
    {
        var (onDesk, inMenu) = LinuxPaths(getenv);
        var text = DesktopEntry(launcher, folder, icon);
        foreach (var (path, shown) in new[] { (onDesk, desktop), (inMenu, menu) })
        {
            // An unchecked place has its existing entry removed, so turning an option off undoes
            // it.
            if (!shown)
            {
                if (File.Exists(path)) File.Delete(path);
                continue;
            }
            // The launcher's own folder is not the desktop's to make: a system without a Desktop folder simply has none.
            if (path == onDesk && !Directory.Exists(Path.GetDirectoryName(path))) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicFile.Write(path, text);
            // The execute bit lets desktops that require it treat the entry as trusted to launch.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        }
    }

    /// <summary>
    /// Where the application menu looks for the launcher's entry, and where its icon goes: under the XDG data home, else ~/.local/share.
    /// </summary>
    public static (string Entry, string Icon) LauncherMenuPaths(Func<string, string?>? getenv = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;
        var data = getenv("XDG_DATA_HOME") is { Length: > 0 } x ? x : Path.Combine(LauncherHome.Home(getenv), ".local", "share");
        var entry = Path.Combine(data, "applications", "timeLink-launcher.desktop");
        return (entry, Path.Combine(data, "icons", "hicolor", "512x512", "apps", "timeLink-launcher.png"));
    }

    /// <summary>The freedesktop entry an application's own menu holds: handing over the AppImage, with its icon beside it.</summary>
    public static string LauncherEntry(string appImage, string icon) =>
        "[Desktop Entry]\nType=Application\nName=timeLink Launcher\nComment=Install timeLink's builder, build the game from your own copy, and play\n"
        + "Exec=" + Quote(appImage) + "\nTryExec=" + appImage + "\nIcon=" + icon + "\nTerminal=false\nCategories=Game;\nStartupWMClass=timeLink-launcher\n";

    /// <summary>What the application menu is holding this launcher as, if anything.</summary>
    public static string? LauncherInMenu(Func<string, string?>? getenv = null)
    {
        var (entry, _) = LauncherMenuPaths(getenv);
        if (!File.Exists(entry)) return null;
        var line = File.ReadAllLines(entry).FirstOrDefault(l => l.StartsWith("TryExec=", StringComparison.Ordinal));
        // Returns the path exactly as written after TryExec=, unquoted, which is how LauncherEntry
        // writes it.
        return line?["TryExec=".Length..];
    }

    /// <summary>
    /// Hand the application menu this launcher, with its icon beside it. The entry names the launcher exactly where it is now,
    /// so a later release's download beside it moves what the menu launches without touching the entry.
    /// </summary>
    public static void AddLauncherToMenu(string appImage, byte[] png, Func<string, string?>? getenv = null)
    {
        var (entry, icon) = LauncherMenuPaths(getenv);
        AtomicFile.Write(icon, png);
        // The icon is written first, so the entry never names an icon that is not there yet.
        AtomicFile.Write(entry, LauncherEntry(appImage, icon));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(entry, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
    }

    /// <summary>Take the launcher and its icon out of the application menu.</summary>
    public static void RemoveLauncherFromMenu(Func<string, string?>? getenv = null)
    {
        var (entry, icon) = LauncherMenuPaths(getenv);
        File.Delete(entry);
        File.Delete(icon);
    }
}
