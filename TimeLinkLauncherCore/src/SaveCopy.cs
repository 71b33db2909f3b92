namespace TimeLinkLauncher.Core;

/// <summary>
/// One copy, told plainly: what was copied where, whether the user's own
/// settings were kept, and where the prior data was put aside.
/// </summary>
/// <param name="Source">Named so someone reading the Logs tab can see which program's save it was.</param>
/// <param name="Slots">The save files copied over.</param>
/// <param name="Files">Every path that landed over Target.</param>
/// <param name="Backup">Wherever the prior data was put aside, or null.</param>
public sealed record SaveCopy(
    string Source,
    string Target,
    string? Backup,
    IReadOnlyList<string> Slots,
    IReadOnlyList<string> Files,
    bool KeptSettings,
    bool Dry);

/// <summary>
/// One gathering, told plainly: where the saves came from, what was moved,
/// and where the prior data was put aside.
/// </summary>
/// <param name="From">Where the saves were gathered from.</param>
/// <param name="WasShared">Whether that location was shared rather than one launcher's saves alone.</param>
public sealed record SaveGathered(
    string From,
    bool WasShared,
    IReadOnlyList<string> Moved,
    string? Backup);
