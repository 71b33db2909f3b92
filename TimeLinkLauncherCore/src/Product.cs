namespace TimeLinkLauncher.Core;

public sealed record Product(
    string Name,
    string Display,
    string Repo,          // "owner/name" on GitHub
    int FirstMajor)
{
    /// <summary>Points the release server elsewhere (read at each use); unset or empty, it is GitHub's API.</summary>
    public const string ServerVariable = "TIMELINK_LAUNCHER_SERVER";
    public static string Server => Environment.GetEnvironmentVariable(ServerVariable) is { Length: > 0 } server ? server : "https://api.github.com";

    public string Api => Server + "/repos/" + Repo;

    public static readonly Product TimeLink = new("timeLink", "timeLink",
                                                  "CydeVan/timeLink", Versions.FirstMajor);
    /// <summary>
    /// WHY: both products share one repository, so Name is what tells them apart.
    /// </summary>
    public static readonly Product Launcher = new("launcher", "timeLink Launcher",
                                                  "CydeVan/timeLink",
                                                  FirstMajor: Versions.LauncherFirstMajor);
}
