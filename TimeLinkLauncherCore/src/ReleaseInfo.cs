/*
 * Holds one release's product, version, commit, notes and optional date, plus three string-keyed
 * maps of FileRef entries.
 */
namespace TimeLinkLauncher.Core;

public sealed record ReleaseInfo(
    string Product,
    string Version,
    string Commit,
    DateTimeOffset? Published,
    string Notes,
    IReadOnlyDictionary<string, FileRef> Launcher,
    IReadOnlyDictionary<string, FileRef> Tools,
    IReadOnlyDictionary<string, FileRef> Builder);
