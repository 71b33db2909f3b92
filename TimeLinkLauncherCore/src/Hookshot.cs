using System.Text.RegularExpressions;

namespace TimeLinkLauncher.Core;

/// <summary>
/// A Hookshot save somewhere the launcher can reach: the folder it was found
/// in, the profile, its path, its slots and what is wrong with it.
/// </summary>
public sealed record HookshotSource(string Where, string Profile, string Path,
                                    IReadOnlyList<SaveSlot> Slots, IReadOnlyList<string> Problems)
{
    /// <summary>Whether the folder carried what a Hookshot profile is made of.</summary>
    public bool Valid => Problems.Count == 0;
}

/// <summary>
/// Finding and claiming a Hookshot save. Importing one is a copy the launcher
/// verifies, and the place it is taken from is never changed.
/// </summary>
public static class HookshotSaves
{
    /// <summary>Where Hookshot keeps its profile, by platform.</summary>
    public static readonly SaveProgram Program = new(
        "hookshot", "Hookshot",
        new Dictionary<Platform, string[]> {
            [Platform.Linux] = ["{data}/hookshot"],
            [Platform.Windows] = ["{home}/Games/Hookshot"],
        },
        Processes: ["hookshot"],
        Aliases: []);

    /// <summary>
    /// A ceiling on one file's size. Real saves are kilobytes; the limit is
    /// there so a stray oversized file is refused rather than copied.
    /// </summary>
    public const long MaxSaveFile = 4_194_304;

    /// <summary>
    /// A slot name has two or three digits. "slot_1" or "slot_1000" is not a slot and is reported
    /// as a stray entry.
    /// </summary>
    private static readonly Regex SlotName = new("^slot_[0-9]{2,3}$", RegexOptions.CultureInvariant);
    private static readonly string[] ProfileFiles = ["account.sav", "option.sav"];
    private static readonly string[] SlotFiles = ["progress.sav", "caption.sav"];

    /// <summary>
    /// Places to look: what this platform keeps for Hookshot, plus, on Windows,
    /// any folder under it that has a <c>user/save</c> folder.
    /// </summary>
    public static IReadOnlyList<string> Roots(SaveEnvironment env)
    {
        var roots = new List<string>();
        foreach (string folder in env.FoldersOf(Program))
        {
            roots.Add(folder);
            if (env.Platform != Platform.Windows || !Directory.Exists(folder)) continue;
            try
            {
                // On Windows, a subfolder is a root only if it has user/save. Subfolders are added
                // after their parent, in ordinal order, so the results come in the same order
                // every time.
                roots.AddRange(Directory.EnumerateDirectories(folder)
                                        .Where(d => Directory.Exists(System.IO.Path.Combine(d, "user", "save")))
                                        .OrderBy(d => d, StringComparer.Ordinal));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return roots;
    }

    /// <summary>
    /// The Hookshot saves a folder holds: the folder is a profile itself, or
    /// directly contains them. A folder the launcher cannot read is not an
    /// error of its search, it holds nothing.
    /// </summary>
    public static IReadOnlyList<HookshotSource> Find(SaveEnvironment env, string? folder = null)
    {
        var found = new List<HookshotSource>();
        IReadOnlyList<string> roots = folder == null
            ? Roots(env) : [System.IO.Path.GetFullPath(folder)];

        foreach (string where in roots)
        {
            if (!Directory.Exists(where)) continue;
            IReadOnlyList<SaveProfile> profiles;
            // A root whose profiles cannot be listed adds nothing, and the search moves on to the
            // next root.
            try { profiles = Saves.Find(where); }
            catch (SaveFailure) { continue; }

            foreach (SaveProfile profile in profiles)
            {
                // A profile can be reached from more than one root. It is kept once, under the
                // first root that found it.
                if (found.Any(f => f.Path == profile.Path)) continue;
                found.Add(new HookshotSource(where, profile.Id, profile.Path,
                                             Saves.Describe(profile.Path),
                                             Validate(profile.Path)));
            }
        }
        return found;
    }

    /// <summary>
    /// Everything a profile folder holds that is not Hookshot's: a link, a file
    /// that is not a save, a slot without a progress file, a file that is empty
    /// or larger than a save can be. A profile with any of these is refused
    /// rather than copied with parts of it left behind.
    /// </summary>
    public static IReadOnlyList<string> Validate(string profile)
    {
        var problems = new List<string>();
        void Check(FileSystemInfo path)
        {
            // The link check comes first, so a linked file is never judged by its size.
            if (path.LinkTarget != null || path.Attributes.HasFlag(FileAttributes.ReparsePoint))
                problems.Add(path.Name + " is a link");
            else if (path is FileInfo f && (f.Length == 0 || f.Length > MaxSaveFile))
                problems.Add(path.Name + " is " + (f.Length == 0 ? "empty" : "too large to be a save"));
        }

        try
        {
            var dir = new DirectoryInfo(profile);
            // When the whole folder is a link, this one problem is returned and nothing inside is
            // looked at.
            if (dir.LinkTarget != null) return ["The save folder is a link"];
            int slots = 0;
            foreach (FileSystemInfo entry in dir.EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo slot && SlotName.IsMatch(slot.Name))
                {
                    Check(slot);
                    // A linked slot is already reported by Check. It is not entered or counted, so
                    // a profile whose only slot is a link also gets "no save slot".
                    if (slot.LinkTarget != null) continue;
                    slots++;
                    bool progress = false;
                    foreach (FileSystemInfo inside in slot.EnumerateFileSystemInfos())
                    {
                        // Anything in a slot other than a listed save file is refused, including
                        // subfolders.
                        if (inside is not FileInfo || !SlotFiles.Contains(inside.Name))
                            problems.Add(slot.Name + "/" + inside.Name + " is not a save file");
                        else { Check(inside); progress |= inside.Name == "progress.sav"; }
                    }
                    // A slot with only caption.sav still counts as a slot but is refused.
                    if (!progress) problems.Add(slot.Name + " has no progress.sav");
                }
                else if (entry is FileInfo p && ProfileFiles.Contains(p.Name)) Check(p);
                else problems.Add(entry.Name + " is not a save file");
            }
            // A folder with only profile files, or an empty folder, is refused here.
            if (slots == 0) problems.Add("There is no save slot");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure partway through keeps the problems already found and adds this one.
            problems.Add("It cannot be read: " + ex.Message);
        }
        return problems;
    }

    /// <summary>Whether the target already has a save, so a copy would replace it.</summary>
    public static bool WouldReplace(string target)
        => Directory.Exists(target) && Saves.IsSaveFolder(target);

    /// <summary>
    /// Copies a Hookshot profile into the game's own save folder, verified and
    /// with the target's previous contents backed up. The source is read and
    /// never written.
    /// </summary>
    public static SaveCopy Import(HookshotSource source, string target, string backupRoot,
                                  bool overwrite,
                                  Func<IReadOnlyList<string>>? running = null,
                                  Func<DateTime>? now = null)
    {
        // The profile is checked again here because it may have changed since Find described it. A
        // refusal here happens before anything is written.
        IReadOnlyList<string> problems = Validate(source.Path);
        if (problems.Count > 0)
            throw new SaveFailure(
                "This is not a Hookshot save that can be imported: " +
                string.Join("; ", problems) + ". Nothing was copied.",
                SaveRefusal.Other);

        // The replace check comes after validation, so an invalid source is refused even when
        // overwrite is set.
        if (WouldReplace(target) && !overwrite)
            throw new SaveFailure(
                "timeLink already has a save there. Say to replace it (it is backed up " +
                "first), or keep it.", SaveRefusal.Exists);

        return Saves.Copy(source.Path, target, backupRoot, "hookshot", source.Profile,
                          running: running, now: now);
    }
}
