using System.Globalization;
using System.Text.RegularExpressions;

namespace TimeLinkLauncher.Core
{
    /// <summary>One member of a tools set. A part with no From is placed at Dest as it is;
    /// otherwise Dest is its folder and the part is relocated from From to To.</summary>
    public sealed record Part
    (
        string Sha,
        long Size,
        string Dest,
        string? From = null,
        string? To = null,
        string Url = "",
        IReadOnlyList<string>? Mirrors = null
    )
    {
        /// <summary>Whether both name the same member: size, address and mirrors aside.</summary>
        public bool Same(Part other) =>
            other.Sha == Sha && other.Dest == Dest && other.From == From && other.To == To;
    }

    public sealed record PartsList(ListKind Kind, string Tag, IReadOnlyList<Part> Parts, string Run);

    /// <summary>Parses the `tool` lines of a tools lock.</summary>
    public static class ToolsLock
    {
        private static readonly Regex Sha256 = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        private static readonly Regex Name = new("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);

        /// <summary>What may be used as a relocation path: nothing in it may name its own parent.</summary>
        public static bool SafeName(string s) =>
            s.Length > 0 && !s.StartsWith('/') && !s.Split('/').Contains("..");

        /// <summary>The charset a name accepts. A separator is allowed only when `path` is set,
        /// and no segment may be empty, "." or "..".</summary>
        public static bool NameOk(string s, bool path)
        {
            if (s.Length == 0 || s[0] is '/' or '\\')
                return false;
            foreach (var c in s)
                if (!(char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' or '+' || path && c is '/' or '\\'))
                    return false;
            return !(path ? s.Split('/', '\\') : [s]).Any(n => n is "" or "." or "..");
        }

        public const string Run = "timeLinkBuilder/timeLinkBuilder.exe";

        /// <summary>
        /// Parses every `tool` line and keeps those for `system`. A line it cannot parse is a
        /// malformed lock, and this does not proceed on one: a tool whose line is missing could not
        /// be told from one that was never in the lock.
        ///
        /// A from field of `-` places the part at dest as it is; any other value relocates it
        /// from there to the file name of dest.
        /// </summary>
        public static IReadOnlyList<Part> Parse(string text, string system)
        {
            var rows = new List<Part>();
            // Splitting on '\n' and then trimming also removes a trailing '\r', so CRLF locks
            // parse the same.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The trimmed line is non-empty, so f always has a first element, and the type is
                // checked before the field count.
                if (f[0] != "tool" || f.Length < 9)
                    throw new FormatException("Not a tools.lock line: " + line);
                var name = f[1];
                var sys = f[3];
                var sha = f[4];
                var dest = f[6];
                var from = f[7];
                // Every field is checked before the system filter, so a malformed line for another
                // system still rejects the whole lock.
                if (!Name.IsMatch(name) || !Sha256.IsMatch(sha)
                    || !NameOk(dest, true) || dest.Contains('\\')
                    || (from != "-" && (!NameOk(from, true) || from.Contains('\\')))
                    || !long.TryParse(f[5], NumberStyles.None, CultureInfo.InvariantCulture, out var size) || size <= 0
                    || f.Skip(8).Any(u => !u.StartsWith("https://", StringComparison.Ordinal)))
                    throw new FormatException("A tools.lock line the builder does not accept: " + line);
                if (sys != system) continue;
                // The mirrors are whatever fields follow the primary address; with none, the list
                // is empty rather than null.
                var mirrors = f.Skip(9).ToList();
                if (from == "-")
                    rows.Add(new Part(sha, size, dest, null, null, f[8], mirrors));
                else
                {
                    var cut = dest.LastIndexOf('/');
                    var folder = cut < 0 ? "." : dest[..cut];
                    // The part is filed under the folder of dest and relocated to its last
                    // segment. For example, dest "bin/tool.exe" gives Dest "bin" and To
                    // "tool.exe", while dest "tool.exe" with no slash gives Dest ".".
                    var to = dest[(cut + 1)..];
                    rows.Add(new Part(sha, size, folder, from, to, f[8], mirrors));
                }
            }
            return rows;
        }
    }

    public sealed record ToolsDownloadProgress(double Fraction, long Total);

    /// <summary>The single entry the toolchain for a release is installed through.</summary>
    public static class ToolsSource
    {
        public static async Task<Toolchain> EnsureAsync
        (
            Toolchains chains,
            Releases releases,
            string tag,
            Action<ToolsDownloadProgress>? progress = null,
            CancellationToken cancel = default,
            // The extraction of a given AppImage.
            Func<string, string, CancellationToken, Task>? extract = null
        )
        {
            // A toolchain already on disk is returned as it is.
            var have = chains.Find(tag);
            if (have is not null)
            {
                // A fraction of 1 with a total of 0 tells the listener there was nothing to
                // download.
                progress?.Invoke(new ToolsDownloadProgress(1, 0));
                return have;
            }
            // Off the default platform the builder comes as an AppImage, with no tools lock.
            if (releases.Platform != default)
            {
                var image = await releases.BuilderAsync(tag, cancel).ConfigureAwait(false);
                // The size is reported before the install starts, so a listener learns the total
                // at fraction 0.
                progress?.Invoke(new(0, image.Size));
                return await chains.InstallAppImageAsync
                (
                    tag, image, extract,
                    p => progress?.Invoke(new(p.Fraction, image.Size)), cancel
                ).ConfigureAwait(false);
            }
            var list = await releases.ToolsListAsync(tag, cancel).ConfigureAwait(false);
            // The total is the declared sizes of the parts for this system only, summed as a long.
            // An empty list gives 0.
            var total = list.Parts.Sum(p => p.Size);
            progress?.Invoke(new(0, total));
            return await chains.InstallAsync
            (
                list, p => progress?.Invoke(new(p.Fraction, total)), cancel
            ).ConfigureAwait(false);
        }
    }
}
