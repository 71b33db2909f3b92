namespace TimeLinkLauncher.Core;

/// <summary>
/// Where the launcher keeps what it needs across restarts. One env variable points the whole tree
/// elsewhere; otherwise a portable copy keeps it beside itself, and everything else uses the
/// per-OS data home.
/// </summary>
public sealed class LauncherHome
{
    public const string Variable = "TIMELINK_LAUNCHER_HOME";

    public string Root { get; }

    public LauncherHome(string root) => Root = Path.GetFullPath(root);

    /// <summary>
    /// True when the home is the portable folder beside the executable. See
    /// <see cref="LauncherLayout.Kind"/>.
    /// </summary>
    public bool Portable { get; init; }

    /// <param name="getenv">Injectable so tests never have to claim the process environment.</param>
    /// <param name="layout">
    /// Where the exe itself lives. A portable launcher keeps its data beside itself.
    /// <c>TIMELINK_LAUNCHER_HOME</c> still wins.
    /// </param>
    public static LauncherHome Resolve(Platform platform, Func<string, string?>? getenv = null, LauncherLayout? layout = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;

        var overridden = getenv(Variable);
        // An empty variable counts as unset, as with the other lookups here.
        if (!string.IsNullOrEmpty(overridden))
        {
            // The override is not marked Portable, even when a portable layout exists.
            return new(overridden);
        }

        if (layout?.PortableHome is { } portable)
        {
            return new(portable) { Portable = true };
        }

        if (platform == Platform.Windows)
        {
            return new(Path.Combine(LauncherLayout.LocalAppData(getenv), "timeLinkLauncher"));
        }

        var xdg = getenv("XDG_DATA_HOME");
        // XDG_DATA_HOME defaults to ~/.local/share, giving for example
        // ~/.local/share/timeLink/launcher.
        var data = !string.IsNullOrEmpty(xdg) ? xdg : Path.Combine(Home(getenv), ".local", "share");
        return new(Path.Combine(data, "timeLink", "launcher"));
    }

    internal static string Home(Func<string, string?> getenv)
    {
        var home = getenv("HOME");
        return !string.IsNullOrEmpty(home) ? home : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    public string Builds => Path.Combine(Root, "builds.json");

    public string Settings => Path.Combine(Root, "settings.json");

    public string Toolchains => Path.Combine(Root, "toolchains");

    public string Work => Path.Combine(Root, "work");

    public string NgxSdk => Path.Combine(Root, "ngx-sdk");

    public string FfxSdk => Path.Combine(Root, "ffx-sdk");

    public string PortableBuilds => Path.Combine(Root, "builds");

    public string PortableSaveBackups => Path.Combine(Root, "save-backups");

    public string PortableUser => Path.Combine(Root, "user");
}
