namespace TimeLinkLauncher.Core;

/// <summary>
/// Where a program keeps the save, per OS.
/// </summary>
/// <param name="Display">Names the program in its line.</param>
/// <param name="Folders">
/// Per platform. A program may keep its save under several folders, and the
/// list can differ from one OS to another.
/// </param>
/// <param name="Processes">
/// The image names under which the program runs.
/// </param>
/// <param name="Aliases">File names that are the same save under another name.</param>
public sealed record SaveProgram(
    string Name,
    string Display,
    IReadOnlyDictionary<Platform, string[]> Folders,
    string[] Processes,
    string[] Aliases);

/// <summary>
/// One of the game's save profiles and where it is kept.
/// </summary>
public sealed record SaveProfile(string Id, string Path);

/// <summary>
/// One save file, as far as can be told without opening its contents.
/// </summary>
public sealed record SaveSlot(string Name, DateTime? Saved);

/// <summary>
/// This game's saves, wherever they are to be found.
/// </summary>
public sealed record SaveSet(
    string Owner,
    string Display,
    string Folder,
    IReadOnlyList<SaveProfile> Profiles,
    string Problem)
{
    /// <summary>
    /// True when a save was found. False with a <see cref="Problem"/> set --
    /// there is a save the launcher cannot read -- is not the same as false
    /// with none.
    /// </summary>
    public bool Found => Profiles.Count > 0;
}

/// <summary>
/// A save operation that was refused or failed. <see cref="Reason"/> says why,
/// <see cref="Who"/> names what held the files, and <see cref="Backup"/> is
/// wherever the prior data was put aside, or null.
/// </summary>
public sealed class SaveFailure : Exception
{
    /// <summary>
    /// Reason defaults to Other, and a null who becomes an empty list, so Who is never null.
    /// </summary>
    public SaveFailure(string message, SaveRefusal reason = SaveRefusal.Other,
        IReadOnlyList<string>? who = null, string? backup = null)
        : base(message)
    {
        Backup = backup;
        Reason = reason;
        // Callers can enumerate Who without a null check; when nothing holding the files was
        // named, it is empty.
        Who = who ?? Array.Empty<string>();
    }

    /// <summary>
    /// Null when no prior data was put aside.
    /// </summary>
    public string? Backup { get; }

    public SaveRefusal Reason { get; }

    public IReadOnlyList<string> Who { get; }
}
