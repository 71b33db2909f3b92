namespace TimeLinkLauncher.Core;


/// <summary>
/// Putting the launcher in its owned home (<see cref="LauncherLayout.InstalledExe"/>), and the
/// Add/Remove Programs entry that makes Windows see it as an installed program.
/// </summary>
public static class Installer
{
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\timeLinkLauncher";
    public const string DisplayName = "timeLink Launcher";
    public const string Publisher = "CydeVan";

    /// <summary>The argument the uninstall entry runs the installed executable with.</summary>
    public const string UninstallArgument = "--uninstall";

    /// <summary>The argument that asks the launcher to install itself.</summary>
    public const string InstallArgument = "--install";

    /// <summary>
    /// The values as Windows stores them.
    /// </summary>
    public static IReadOnlyDictionary<string, object> Entry(InstallPlaces at, string version, long bytes) => new Dictionary<string, object>
    {
        ["DisplayName"] = DisplayName,
        ["DisplayVersion"] = Versions.IsTagName(version) ? Versions.Shown(version).TrimStart('v') : version,
        ["Publisher"] = Publisher,
        ["DisplayIcon"] = at.Program + ",0",
        ["InstallLocation"] = at.Folder,
        ["UninstallString"] = $"\"{at.Program}\" {UninstallArgument}",
        ["QuietUninstallString"] = $"\"{at.Program}\" {UninstallArgument}",
        ["URLInfoAbout"] = "https://github.com/CydeVan/timeLink",
        ["NoModify"] = 1,
        ["NoRepair"] = 1,
        // KB, rounded down.
        ["EstimatedSize"] = (int)Math.Min(int.MaxValue, bytes / 1024),
    };

    /// <summary>Copies the running file into the install folder — via a temporary copy, so a
    /// reader of the destination never lands on a half-written tail.
    /// <paramref name="version"/> is the release tag or a reported version, for the entry.
    /// Returns the installed path.</summary>
    public static string Install(string source, string version, InstallPlaces at, IUserRegistry registry, IShortcutMaker shortcuts)
    {
        Directory.CreateDirectory(at.Folder);

        // Installing from the installed path itself skips the copy, since copying a file onto
        // itself would destroy it. Case is ignored because Windows paths are case-insensitive.
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(at.Program), StringComparison.OrdinalIgnoreCase))
        {
            // A fresh GUID per attempt keeps two concurrent installs from sharing one temporary
            // file.
            var part = $"{at.Program}.{Guid.NewGuid():N}.part";
            try
            {
                File.Copy(source, part, overwrite: true);
                // Flushed before it takes the name — the same discipline as AtomicFile,
                // without bytes to hand to it.
                using (var stream = new FileStream(part, FileMode.Open, FileAccess.ReadWrite))
                {
                    stream.Flush(flushToDisk: true);
                }
                // The rename swaps in a complete file; the destination never holds a partial copy.
                File.Move(part, at.Program, overwrite: true);
            }
            finally
            {
                // After a successful move the part file no longer exists, and File.Delete on a
                // missing file does nothing. After a failed copy or move it clears the leftover.
                File.Delete(part);
            }
        }

        // Update files left by an earlier installation do not belong to the new copy.
        foreach (var file in new[] { SelfUpdate.Staged(at.Program), SelfUpdate.Backup(at.Program), at.Program + ".rolledback" })
        {
            // These are removed after the copy, so a failed copy leaves the earlier installation's
            // update files in place.
            File.Delete(file);
        }

        Register(at, version, registry);
        MakeLink(at, shortcuts);
        return at.Program;
    }

    /// <summary>
    /// The start-menu shortcut to the installed program.
    /// </summary>
    private static void MakeLink(InstallPlaces at, IShortcutMaker shortcuts)
        => shortcuts.Make(at.StartMenuLink, at.Program, null, at.Program, "Install timeLink's builder, build the game from your own copy, and play");

    /// <summary>Writes the uninstall entry, sized from the installed file.</summary>
    public static void Register(InstallPlaces at, string version, IUserRegistry registry)
    {
        // An absent program registers with size 0 rather than failing.
        var bytes = File.Exists(at.Program) ? new FileInfo(at.Program).Length : 0;
        registry.Write(UninstallKey, Entry(at, version, bytes));
    }

    /// <summary>
    /// Keeps the uninstall entry current, and renews the start-menu link when the version shown
    /// in the entry changes. Returns whether the version printed in the entry had to change.
    /// </summary>
    public static bool Refresh(InstallPlaces at, string version, IUserRegistry registry, IShortcutMaker shortcuts)
    {
        var before = registry.Read(UninstallKey);
        // A missing entry, or a stored value that is not a string, reads as null and so always
        // counts as changed. The size passed is 0 because only the version string is compared.
        var changed = (before != null && before.TryGetValue("DisplayVersion", out var from) ? from as string : null) != (string)Entry(at, version, 0)["DisplayVersion"];
        if (changed)
        {
            MakeLink(at, shortcuts);
        }
        Register(at, version, registry);
        return changed;
    }

    /// <summary>True when Windows has this program registered — what "you already have it" means.</summary>
    public static bool IsRegistered(IUserRegistry registry) => registry.Read(UninstallKey) != null;

    /// <summary>
    /// Removes the start-menu link, the uninstall entry and whatever of the install is safe to
    /// remove.
    ///
    /// The running executable is never deleted — the running process holds it open and Windows
    /// refuses. What is left behind is reported, not hidden.
    /// </summary>
    public static Removed Uninstall(InstallPlaces at, IUserRegistry registry, IShortcutMaker shortcuts, bool deleteData, IEnumerable<string> keep, string? running)
    {
        shortcuts.Remove(at.StartMenuLink);
        // The link and the entry go first, so Windows stops listing the program even if deleting
        // files later throws.
        registry.Delete(UninstallKey);

        // Update files go with the installation.
        foreach (var file in new[] { SelfUpdate.Staged(at.Program), SelfUpdate.Backup(at.Program), at.Program + ".rolledback" })
        {
            File.Delete(file);
        }

        // The executable this process runs from cannot be deleted; it is reported as pending.
        string? pending = null;
        // With no running path given, the executable is always deleted.
        if (running != null && string.Equals(Path.GetFullPath(running), Path.GetFullPath(at.Program), StringComparison.OrdinalIgnoreCase))
        {
            pending = at.Program;
        }
        else
        {
            File.Delete(at.Program);
            // Only an empty folder is removed; anything else a user put there keeps the folder.
            DeleteIfEmpty(at.Folder);
        }

        var kept = new List<string>();
        if (deleteData && Directory.Exists(at.Home))
        {
            // Keep paths are normalized the same way as the folders they are compared against, for
            // example "C:\Data\" becomes "C:\Data"; otherwise a trailing separator would stop a
            // match.
            DeleteKeeping(at.Home, keep.Select(k => Path.TrimEndingDirectorySeparator(Path.GetFullPath(k))).ToList(), kept);
        }

        return new(pending, kept);
    }

    public static void DeleteIfEmpty(string folder)
    {
        try
        {
            // Removing only an empty folder means nothing inside is ever lost. A failure is
            // swallowed because a folder that stays is an acceptable result.
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Someone else is in the folder; it stays, and that is the answer.
        }
    }

    /// <summary>
    /// Case is ignored only on Windows, to match how each file system compares names.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// The separator is appended so that "C:\Home" does not hold "C:\Home2\x".
    /// </summary>
    private static bool Holds(string folder, string path)
        => Same(folder, path) || path.StartsWith(folder + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Removes <paramref name="folder"/> as a whole when nothing in <paramref name="keep"/> lies
    /// in it; otherwise works through it, leaving the kept folders in place.
    /// </summary>
    /// <remarks>
    /// A linked folder is removed as a link; what it points at is left alone.
    /// </remarks>
    private static void DeleteKeeping(string folder, IReadOnlyList<string> keep, List<string> kept)
    {
        var here = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

        // A kept folder is left whole and reported, and nothing under it is visited.
        if (keep.Any(k => Same(k, here)))
        {
            kept.Add(here);
            return;
        }

        // No keep passes through here, so none can be kept below: the thing is taken as a
        // whole.
        if (!keep.Any(k => Holds(here, k)))
        {
            var info = new DirectoryInfo(here);
            // A linked folder is deleted without recursion, so the target's contents survive.
            if (info.LinkTarget != null)
            {
                info.Delete();
            }
            else
            {
                info.Delete(recursive: true);
            }
            return;
        }

        foreach (var item in new DirectoryInfo(here).EnumerateFileSystemInfos())
        {
            // Only real folders are descended into; following a link could delete outside the
            // home.
            if (item is DirectoryInfo dir && dir.LinkTarget == null)
            {
                DeleteKeeping(dir.FullName, keep, kept);
            }
            else
            {
                // A file, or a link: only the entry itself goes, not what a link points at.
                item.Delete();
            }
        }

        // A folder that still holds a kept entry stays.
        DeleteIfEmpty(here);
    }

    /// <summary>What an uninstall did and what it left — reported to whoever ran it, and shown.</summary>
    /// <param name="Pending">Set when the executable could not be removed because a launcher is
    /// running from it.</param>
    /// <param name="Kept">Folders that were not emptied because something worth keeping was in
    /// them.</param>
    public sealed record Removed(string? Pending, IReadOnlyList<string> Kept);
}
