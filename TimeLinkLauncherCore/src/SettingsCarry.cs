using System.IO;
using System.Text;

namespace TimeLinkLauncher.Core;

/// <summary>Where a folder's settings came from, when they had to come from another one.</summary>
public sealed record SettingsCarried(string From, string To);

/// <summary>
/// Giving a new version of the game the settings the old one shipped them in.
/// </summary>
/// <remarks>
/// The game keeps its settings next to its shaders (Research/SettingsFileDecision.md), so
/// every versions.64 folder asks a first launch for them again. What is carried is the newest
/// settings file found in the other folders, with the build's own <c>compile_shaders</c> line kept.
/// </remarks>
public static class SettingsCarry
{
    public const string FileName = "timeLink_options.ini";

    /// <summary>The most a settings file is; one bigger is not one this keeps reading.</summary>
    public const int MaxFileSize = 256 * 1024;

    /// <summary>The one key that belongs to the build, under its own name in every settings file.</summary>
    private const string Build = "compile_shaders";

    private static (string? Key, string Value) Line(string line)
    {
        line = line.Trim();
        // Blank lines, '#' and ';' comments, and lines without a key before '=' have no key, so
        // they are never compared or dropped as settings.
        if (line.Length == 0 || line[0] is '#' or ';') return (null, "");
        var at = line.IndexOf('=');
        if (at <= 0) return (null, "");
        return (line[..at].Trim(), line[(at + 1)..].Trim());
    }

    /// <summary>Whether a settings file holds any key but the build's own.</summary>
    public static bool HasSettings(string text) =>
        text.Split('\n').Select(l => Line(l).Key).Any(k => k is not null && k != Build);

    /// <summary>
    /// <paramref name="source"/> with its <c>compile_shaders</c> line, if any, replaced by <paramref name="build"/>'s.
    /// The build's own value is the folder's own, never the source's.
    /// </summary>
    internal static string Merge(string? build, string source)
    {
        List<string> Lines(string text)
        {
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            // A trailing newline leaves one empty last element; it is dropped so the join below
            // does not double the final line end.
            if (lines.Count > 0 && lines[^1] == "") lines.RemoveAt(lines.Count - 1);
            return lines;
        }

        // The source's line ending is kept: any CRLF at all makes every line CRLF.
        var eol = source.Contains("\r\n") ? "\r\n" : "\n";
        var kept = Lines(source).Where(l => Line(l).Key != Build).ToList();
        // The build's compile_shaders lines go at the end; with no build file, the source simply
        // loses its own.
        kept.AddRange(Lines(build ?? "").Where(l => Line(l).Key == Build));
        return string.Join(eol, kept) + eol;
    }

    /// <summary>Read a settings file, refusing anything the program should not be handed.</summary>
    private static string? Read(string path, out bool usable)
    {
        usable = false;
        try
        {
            var info = new FileInfo(path);
            // A directory, a link or a reparse point is refused and makes the target unusable; a
            // missing file is usable but empty.
            if (Directory.Exists(path) || info.LinkTarget != null || info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
            usable = true;
            if (!info.Exists) return null;
            // A file over 256 KiB is neither read nor written over.
            if (info.Length > MaxFileSize) { usable = false; return null; }
            // A file that is not valid UTF-8 is refused rather than carried.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(File.ReadAllBytes(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            usable = false; return null;
        }
    }

    private static bool Same(string a, string b) =>
        Path.GetFullPath(a).Equals(Path.GetFullPath(b), OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// A settings file without any being given the newest ones found in the player's folder and the others; the folder's own file is
    /// never one of them. Called before the game first starts, while none of these settings is being written.
    /// </summary>
    public static SettingsCarried? Fill(string folder, string? userFolder, IEnumerable<string> others)
    {
        var target = Path.Combine(folder, FileName);
        var own = Read(target, out var readable);
        // Nothing is done when the target can't be read safely or already holds settings of its
        // own.
        if (!readable || own != null && HasSettings(own)) return null;

        // The player's own folder first, so it wins a tie.
        var files = (userFolder is null ? new string[] { } : new[] { userFolder })
            .Concat(others).Select(f => Path.Combine(f, FileName)).Where(p => !Same(p, target)).ToList();
        (string From, string Text, DateTime When)? newest = null;
        foreach (var from in files)
        {
            var text = Read(from, out _);
            if (text is null || !HasSettings(text)) continue;
            DateTime when;
            try { when = File.GetLastWriteTimeUtc(from); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            // Strictly later wins, so on an equal time the earlier folder, the player's, is kept.
            if (newest is null || when > newest.Value.When) newest = (from, text, when);
        }
        if (newest is null) return null;

        // The target's own compile_shaders survives the merge; the write is atomic so a crash
        // leaves old or new.
        AtomicFile.Write(target, Merge(own, newest.Value.Text));
        return new(newest.Value.From, target);
    }
}
