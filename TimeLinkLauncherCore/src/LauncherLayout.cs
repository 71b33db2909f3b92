namespace TimeLinkLauncher.Core;

/// <summary>
/// What the exe's own location means: a plain file, the installed program, or a portable copy.
/// Separate from <see cref="LauncherHome"/>, which a portable copy points beside the exe.
/// </summary>
public sealed record LauncherLayout(Platform Platform, string? File, LauncherKind Kind)
{
    /// <summary>A file of this name next to the exe makes a Windows copy portable.</summary>
    public const string PortableMarker = "portable";

    /// <summary>The data folder of a portable Windows copy, beside the exe.</summary>
    public const string PortableData = "timeLinkLauncher-data";

    /// <summary>The executable's name when the launcher runs installed — the name Windows matches
    /// an uninstall entry, its start-menu link and <c>--install</c> against.</summary>
    public const string ProgramName = "timeLinkLauncher.exe";

    /// <summary>Windows user install home: <c>%LOCALAPPDATA%\Programs\timeLinkLauncher\</c>.</summary>
    public static string InstallFolder(Func<string, string?> getenv)
        => Path.Combine(LocalAppData(getenv), "Programs", "timeLinkLauncher");

    public static string InstalledExe(Func<string, string?> getenv)
        => Path.Combine(InstallFolder(getenv), ProgramName);

    internal static string LocalAppData(Func<string, string?> getenv)
    {
        var local = getenv("LOCALAPPDATA");
        return !string.IsNullOrEmpty(local) ? local : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    public static LauncherLayout Current(Platform platform, Func<string, string?>? getenv = null, string? processPath = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;
        return Of(platform, SelfUpdate.CurrentFile(platform, getenv, processPath), getenv);
    }

    /// <summary>
    /// Classifies an executable. No file is plain. On Linux a sibling <c>.home</c> folder makes it
    /// portable; on Windows the portable marker beside it makes it portable, and being the
    /// installed path makes it installed.
    /// </summary>
    public static LauncherLayout Of(Platform platform, string? file, Func<string, string?> getenv)
    {
        if (file == null)
        {
            return new(platform, null, LauncherKind.Plain);
        }

        if (platform == Platform.Linux)
        {
            // On Linux there is no installed kind; a file is only portable or plain.
            return new(platform, file, Directory.Exists(file + ".home") ? LauncherKind.Portable : LauncherKind.Plain);
        }

        // The marker is checked before the install path, so a marker inside the install folder
        // makes even the installed exe portable.
        if (System.IO.File.Exists(Path.Combine(Path.GetDirectoryName(file)!, PortableMarker)))
        {
            return new(platform, file, LauncherKind.Portable);
        }

        // Case-insensitive full paths, as Installer compares them, so casing differences still
        // classify as installed.
        var installed = Path.GetFullPath(InstalledExe(getenv));
        return new(platform, file,
                   string.Equals(Path.GetFullPath(file), installed, StringComparison.OrdinalIgnoreCase) ? LauncherKind.Installed : LauncherKind.Plain);
    }

    /// <summary>
    /// The data folder of a portable copy: <c>timeLinkLauncher-data\</c> beside the exe on
    /// Windows, <c>&lt;file&gt;.home</c> on Linux. Null when not portable.
    /// </summary>
    public string? PortableHome
        => Kind == LauncherKind.Portable && File != null
            ? Platform == Platform.Linux
                ? File + ".home"
                : Path.Combine(Path.GetDirectoryName(File)!, PortableData)
            : null;

    /// <summary>
    /// Whether to offer installing: a plain Windows executable that is not a dev build and is
    /// not running under an overridden home.
    /// </summary>
    public bool OffersInstall(string ownTag, Func<string, string?> getenv)
        => Platform == Platform.Windows
        && Kind == LauncherKind.Plain
        && File != null
        && ownTag != "dev"
        && getenv(LauncherHome.Variable) is not { Length: > 0 };

    // The update manifest's key for this build.
    public string UpdateKey => Platform switch
    {
        Platform.Linux => "linux-x64",
        _ => Kind == LauncherKind.Portable ? "windows-x64-portable" : "windows-x64",
    };
}
