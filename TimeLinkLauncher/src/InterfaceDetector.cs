namespace TimeLinkLauncher.Interfaces;

/// <summary>
/// Finds workspaces: folders holding a .tvtlg marker. Workspaces may nest; a workspace's key is
/// its full path, and an option picks one of the workspaces around a folder by its folder name.
/// </summary>
public static class InterfaceDetector
{
    public const string Marker = ".tvtlg";

    /// <summary>
    /// The key is the nearest workspace around dir, the root the one the option names (the nearest
    /// with no option). Both are null when dir is null or no workspace around it fits the option.
    /// </summary>
    public static (string? Key, string? Root) DetectProjectKeyWithOption(string? dir, string? opt)
    {
        string[] found = Workspaces(dir).ToArray();
        string? root = found.FirstOrDefault(r => Named(r, opt));
        return root is null ? (null, null) : (found[0], root);
    }

    /// <summary>The key's own workspace, then every workspace around it, innermost first.</summary>
    public static (string Key, string Root)[] FindAllAncestorsForKey(string key) =>
        Workspaces(key).Select(r => (r, r)).ToArray();

    /// <summary>The workspace of the key's chain that the option names, if it also lies around dir.</summary>
    public static string? GetProjectDirForKeyWithOption(string key, string? dir, string? opt) =>
        FindAllAncestorsForKey(key).Select(a => a.Root).Intersect(Workspaces(dir)).FirstOrDefault(r => Named(r, opt));

    private static bool Named(string root, string? opt) =>
        string.IsNullOrWhiteSpace(opt) || Path.GetFileName(root) == opt;

    /// <summary>The workspaces holding dir, dir itself first, up to the file system's root.</summary>
    private static IEnumerable<string> Workspaces(string? dir)
    {
        for (string? d = dir is null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)); d is not null; d = Path.GetDirectoryName(d))
        {
            if (Path.Exists(Path.Combine(d, Marker)))
            {
                yield return d;
            }
        }
    }
}
