/*
 * Records one listed release: flags, optional date and commit, and each asset's name, URL and
 * size.
 */
namespace TimeLinkLauncher.Core;

public sealed record ListedRelease(
    string Tag,
    bool Draft,
    bool Prerelease,
    DateTimeOffset? Published,
    string Page,
    string? Commit,
    IReadOnlyList<(string Name, string Url, long Size)> Assets);
