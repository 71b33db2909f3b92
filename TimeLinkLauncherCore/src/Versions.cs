using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TimeLinkLauncher.Core;

// Release and development tags: their shapes, the channels they belong to and their order.
public static class Versions
{
    // The preference words a launcher may write; anything else is no preference and the build's own version decides.
    public const string Stable = "stable", Candidate = "rc", Nightly = "nightly";
    /// <summary>
    /// In order from most to least conservative.
    /// </summary>
    public static readonly IReadOnlyList<string> Channels = new[] { Stable, Candidate, Nightly };

    // The earliest release major the launcher counts: a tag below it is no release. Zero, so every release tag counts.
    public const int FirstMajor = 0;

    /// <summary>
    /// Zero, so it keeps no release tag out.
    /// </summary>
    public const int LauncherFirstMajor = 0;

    public static bool IsChannel(string channel) => channel == Stable || channel == Candidate || channel == Nightly;

    // The channel a version places you on: a nightly tag is nightly, a release with a dash a candidate, anything else stable.
    public static string TrackOf(string version, int firstMajor = FirstMajor) =>
        version is null || NightlyKey(version) is not null ? (version is null ? Stable : Nightly)
            : IsRelease(version, firstMajor) && version.Contains('-') ? Candidate : Stable;

    // Release numbers order releases only; a development tag never compares with one.
    static readonly Regex NightlyName = new("^nightly-([0-9]{1,9})-([0-9a-f]{8})(-dirty)?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only `vX.Y.Z` and `vX.Y.Z-rc.N`; any other suffix makes the tag no release, and therefore
    /// stable in TrackOf.
    /// </summary>
    static readonly Regex ReleaseName = new(@"^v(\d+)\.(\d+)\.(\d+)(?:-rc\.(\d+))?$", RegexOptions.CultureInvariant);
    public static bool IsRelease(string tag, int firstMajor = FirstMajor) => ReleaseKey(tag, firstMajor) is not null;

    // A tag this launcher will request: one filename of a plain character set, with the traversals refused outright.
    static readonly Regex TagName = new("^[0-9A-Za-z._+-]{1,128}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Refuses `.` and `..` outright, since the character set alone lets them through.
    /// </summary>
    public static bool IsTagName(string tag) => tag is not null && TagName.IsMatch(tag) && tag is not ("." or "..");

    // What the name shows on its own: `nightly-<serial>-<8 hex>` with its `-dirty` mark reads as
    // `Nightly <serial> · <8 hex>-dirty`. Every other tag is itself.
    public static string Shown(string version) =>
        version is not null && NightlyName.Match(version) is { Success: true } m
            ? $"Nightly {m.Groups[1].Value} · {m.Groups[2].Value}{m.Groups[3].Value}" : version ?? "";

    static long[] NightlyKey(string v)
    {
        if (v is null) return null;
        var m = NightlyName.Match(v);
        // The serial has at most nine digits, so it always parses; a dirty build orders after its clean one.
        return m.Success ? new[] { long.Parse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture), m.Groups[3].Success ? 1L : 0 } : null;
    }

    static long[] ReleaseKey(string v, int firstMajor)
    {
        if (v is null) return null;
        var m = ReleaseName.Match(v);
        if (!m.Success) return null;
        var key = new long[4];
        // A number too large for a long makes the tag no release; a release without a candidate number orders after its
        // candidates.
        for (int i = 0; i < 3; i++)
            if (!long.TryParse(m.Groups[i + 1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out key[i])) return null;
        // Stands in for "no candidate", so `v1.2.0` sorts after `v1.2.0-rc.9`.
        key[3] = long.MaxValue;
        if (m.Groups[4].Success && !long.TryParse(m.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out key[3])) return null;
        return key[0] < firstMajor ? null : key;
    }

    public static bool Newer(string a, string b, int firstMajor = FirstMajor)
    {
        var na = NightlyKey(a); var nb = NightlyKey(b);
        // A nightly compares only with a nightly: when just one side is a nightly, the other key
        // stays null and the result is false.
        var ka = na ?? (nb is null ? ReleaseKey(a, firstMajor) : null);
        var kb = nb ?? (na is null ? ReleaseKey(b, firstMajor) : null);
        // An unreadable tag is never newer and never older, so Compare treats it as equal to
        // anything.
        if (ka is null || kb is null) return false;
        for (int i = 0; i < ka.Length; i++)
            if (ka[i] != kb[i]) return ka[i] > kb[i];
        return false;
    }

    /// <summary>
    /// Two tags that do not compare, such as a nightly and a release, give 0 though they differ; as
    /// a sort comparer this is not transitive.
    /// </summary>
    public static int Compare(string a, string b) => Newer(a, b) ? 1 : (Newer(b, a) ? -1 : 0);
}
