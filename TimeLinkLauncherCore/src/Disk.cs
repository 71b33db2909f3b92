namespace TimeLinkLauncher.Core;

/// <summary>Sizes and free space of folders and drives.</summary>
public static class Disk
{
    /// <summary>Free bytes on the drive holding the path; null when unknown.</summary>
    public static long? FreeBytes(string path)
    {
        try { return new DriveInfo(DriveName(path)).AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>The drive (mount point) a path is on.</summary>
    public static string DriveName(string path)
    {
        var full = Path.GetFullPath(path);
        var best = Path.GetPathRoot(full) ?? full;
        try
        {
            foreach (var d in DriveInfo.GetDrives())
                if (d.Name.Length > best.Length && (full + Path.DirectorySeparatorChar).StartsWith(Path.TrimEndingDirectorySeparator(d.Name) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    best = d.Name;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return best;
    }

    /// <summary>The bytes of every file under a folder, links not followed; 0 for no folder.</summary>
    public static long FolderBytes(string folder)
    {
        if (!Directory.Exists(folder)) return 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        return new DirectoryInfo(folder).EnumerateFiles("*", options).Sum(f => f.Length);
    }

    /// <summary>What the work folder holds.</summary>
    public static long WorkBytes(string folder) => FolderBytes(folder);

    /// <summary>Empties the work folder, keeping the folder itself.</summary>
    public static void FreeWork(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var d in Directory.EnumerateDirectories(folder)) Toolchains.DeleteTree(d);
        foreach (var f in Directory.EnumerateFiles(folder)) File.Delete(f);
    }
}
