namespace TimeLinkLauncher.Core;

/// <summary>
/// Where an installed launcher lives: the executable, its start-menu link, and the data home.
/// </summary>
public sealed record InstallPlaces(string Program, string StartMenuLink, string Home)
{
    /// <summary>The folder that holds the installed executable.</summary>
    public string Folder => Path.GetDirectoryName(Program)!;

    /// <summary>The places for the current user, read from the environment.</summary>
    public static InstallPlaces Of(Func<string, string?>? getenv = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;

        var appData = getenv("APPDATA");
        // An empty APPDATA counts as unset, so the link never lands in a folder relative to the
        // working directory.
        var roaming = !string.IsNullOrEmpty(appData) ? appData : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var link = Path.Combine(roaming, "Microsoft", "Windows", "Start Menu", "Programs", "timeLink Launcher.lnk");

        // The home is resolved with no layout, so a portable marker never moves it; only
        // TIMELINK_LAUNCHER_HOME or the per-user Windows default applies.
        return new(LauncherLayout.InstalledExe(getenv), link, LauncherHome.Resolve(Platform.Windows, getenv).Root);
    }
}
