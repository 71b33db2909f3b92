namespace TimeLinkLauncher.Core;

/// <summary>
/// A game folder as the launcher reads it: the stamp it was built with, the
/// language it plays and the exe a launch starts.
/// </summary>
public static class GameFolder
{
    /// <summary>The stamp a built folder carries.</summary>
    public const string StampName = "timeLink_version.txt";

    /// <summary>What language to play, one tag a line.</summary>
    public const string LanguageName = "language.txt";

    /// <summary>The stamp's <c>key=value</c> lines; null when there is no stamp.</summary>
    public static IReadOnlyDictionary<string, string>? ReadStamp(string folder)
    {
        string[] lines;
        // A missing or unreadable stamp gives null, while a stamp with no usable lines gives an
        // empty map. Callers can tell "no stamp" from "empty stamp".
        try { lines = File.ReadAllLines(Path.Combine(folder, GameFolder.StampName)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }

        // The key match is ordinal, so "Version" is not "version". TryAdd keeps the first line
        // when a key repeats.
        var stamp = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in lines)
        {
            int cut = line.IndexOf('=');
            // Lines with no '=' or with nothing before it are skipped. The key is kept untrimmed
            // and the value is trimmed, so "version= 1.2 " gives "1.2".
            if (cut > 0)
                stamp.TryAdd(line[..cut], line[(cut + 1)..].Trim());
        }
        return stamp;
    }

    /// <summary>The version a folder was built at, when it carries the stamp.</summary>
    public static string? Version(string folder)
        => ReadStamp(folder) is { } stamp && stamp.TryGetValue("version", out string? v) && v.Length > 0 ? v : null;

    /// <summary>A folder its stamp marks as built locally.</summary>
    public static bool Portable(string folder)
        => ReadStamp(folder) is { } stamp && stamp.TryGetValue("builder_local", out string? value) && value == "1";

    /// <summary>
    /// The exe a launch starts: the one at the folder's top when its Vulkan
    /// library sits beside it, otherwise the one under <c>bin/</c>.
    /// </summary>
    public static string ExePath(string folder, Platform platform)
    {
        string name = Platforms.GameExe(platform);
        string exe = Path.Combine(folder, name);
        string vulkan = platform == Platform.Windows ? "timeLink_vk.dll" : "timeLink_vk.so";
        // The top-level exe is used only when both it and the Vulkan library exist. Otherwise the
        // bin path is returned even if nothing is there, which is why IsBuilt checks it again.
        return File.Exists(exe) && File.Exists(Path.Combine(folder, vulkan))
            ? exe : Path.Combine(folder, "bin", name);
    }

    /// <summary>Built to run as the game: the exe a launch starts is there.</summary>
    public static bool IsBuilt(string folder, Platform platform)
        => File.Exists(ExePath(folder, platform));

    /// <summary>The language to play, when the folder names one; null means unset.</summary>
    public static string? Language(string folder)
    {
        try
        {
            // The read is lazy and stops at the first tag, so a failure partway through is still
            // caught here. Blank lines and '#' lines are passed over, and a file with only those
            // gives null.
            return File.ReadLines(Path.Combine(folder, GameFolder.LanguageName)).Select(l => l.Trim())
                       .FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    /// <summary>The DLSS weights the folder carries.</summary>
    public static bool HasDlss(string folder)
    {
        try
        {
            // A missing ngx folder throws an IOException and counts as no DLSS. The Linux library
            // is matched by prefix, so a versioned suffix such as ".so.1" still counts. The
            // Windows name is matched ignoring case.
            return Directory.EnumerateFiles(Path.Combine(folder, "ngx")).Select(Path.GetFileName)
                            .Any(n => n != null && (n.StartsWith("libnvidia-ngx-dlss.so", StringComparison.Ordinal) ||
                                                   n.Equals("nvngx_dlss.dll", StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>A folder the launcher adopts rather than downloads into: one with a stamp, or a built one.</summary>
    public static bool IsGameFolder(string folder, Platform platform)
        => Directory.Exists(folder) && (File.Exists(Path.Combine(folder, GameFolder.StampName)) || IsBuilt(folder, platform));
}
