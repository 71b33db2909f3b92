namespace TimeLinkLauncher;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TimeLinkLauncher.Core;

/// <summary>A game file found on this machine: a .nup or .nx, or a romfs and exefs folder pair (Path is then romfs).</summary>
public sealed record FoundGameFile(BuildSource Source, string Path, string? Exefs, bool Folders, string Name, string Where);

/// <summary>Where the player's game files are looked for, and what counts as one.</summary>
public static class GameFiles
{
    static readonly string[] Extensions = [".nup", ".nx"];

    /// <summary>The folders searched, with the words that say where a file was found and how many folder levels deep.</summary>
    public static IReadOnlyList<(string Folder, string Where, int Depth)> Places(Platform platform)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var places = new List<(string Folder, string Where, int Depth)>
        {
            (Path.Combine(home, "Downloads"), "Downloads", 2),
            (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop", 2),
            (Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents", 2),
        };
        // The top of the drives: every drive on Windows, the ones mounted for the user on Linux.
        try
        {
            foreach (var d in DriveInfo.GetDrives())
                if (platform == Platform.Windows || d.Name.StartsWith("/media/") || d.Name.StartsWith("/run/media/"))
                    places.Add((d.Name, d.Name, 0));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return places.Where(p => Directory.Exists(p.Folder)).ToList();
    }

    /// <summary>Every game file in the places, the place itself included.</summary>
    public static IReadOnlyList<FoundGameFile> Find(IReadOnlyList<(string Folder, string Where, int Depth)> places)
    {
        var found = new List<FoundGameFile>();
        foreach (var (folder, where, depth) in places)
        {
            var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, MaxRecursionDepth = depth };
            try
            {
                foreach (var path in Directory.EnumerateFileSystemEntries(folder, "*", options).Prepend(folder))
                    if (FromPath(path, where) is { } f && !found.Any(x => x.Path == f.Path)) found.Add(f);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return found;
    }

    /// <summary>A .nup or .nx file, or a folder holding romfs and exefs; null for anything else.</summary>
    public static FoundGameFile? FromPath(string path, string where)
    {
        if (File.Exists(path))
            return Extensions.Contains(Path.GetExtension(path).ToLowerInvariant())
                ? new FoundGameFile(new BuildSource.Nup(path), path, null, false, Path.GetFileName(path), where)
                : null;
        return Directory.Exists(path) ? FromFolders(Path.Combine(path, "romfs"), Path.Combine(path, "exefs"), where) : null;
    }

    /// <summary>A romfs and an exefs folder, when both are there.</summary>
    public static FoundGameFile? FromFolders(string romfs, string exefs, string where) =>
        Directory.Exists(romfs) && Directory.Exists(exefs)
            ? new FoundGameFile(new BuildSource.Folders(romfs, exefs), romfs, exefs, true,
                                Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(romfs))) ?? "romfs", where)
            : null;
}
