using System.Text;

namespace TimeLinkLauncher.Core;

/// <summary>
/// WHY: a started child that dies before it reports gives no error of its own.
/// The tail of the log it wrote is the whole record of what went wrong.
/// </summary>
public static class CrashCheck
{
    public const string LogName = "timeLink_log.txt";

    public const string LogsFolder = "logs";

    /// <summary>
    /// WHY: 196608 bytes is 192 KiB (192 × 1024), the most read from the log's end.
    /// </summary>
    public const int LogTailBytes = 196608;

    /// <summary>WHY: the log may sit in logs/ or directly in the build folder.
    /// The newer file wins: a leftover old one must never shadow a fresh crash.</summary>
    public static string? LogPath(string buildFolder)
    {
        string? best = null;
        // WHY: starting at the minimum lets any existing file beat it; with neither file present
        // the result stays null.
        long bestTicks = long.MinValue;
        foreach (var candidate in new[]
        {
            Path.Combine(buildFolder, LogsFolder, LogName),
            Path.Combine(buildFolder, LogName),
        })
        {
            if (!File.Exists(candidate)) continue;
            var ticks = File.GetLastWriteTimeUtc(candidate).Ticks;
            // WHY: strict greater-than keeps the logs/ copy when both files carry the same write
            // time.
            if (ticks > bestTicks) { best = candidate; bestTicks = ticks; }
        }
        return best;
    }

    /// <summary>WHY: deliberately without locking - the child may still be writing
    /// and the read must never block it.</summary>
    public static string Tail(string path, int max = LogTailBytes)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // WHY: Math.Max keeps a log shorter than max from producing a negative offset; the whole
        // file is read then.
        var start = Math.Max(0L, stream.Length - max);
        stream.Seek(start, SeekOrigin.Begin);
        var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        // WHY: a mid-byte cut produces a replacement-character first line; drop the
        // partial line rather than quote garbage.
        if (start > 0)
        {
            var cut = text.IndexOf('\n');
            // WHY: with no newline after the cut the text is kept unmarked, partial first line
            // included.
            if (cut >= 0) text = "[the log's start left out]\n" + text[(cut + 1)..];
        }
        return text;
    }

    /// <summary>WHY: a log not written after seenTicks (or before notBeforeTicks)
    /// belongs to an earlier run, and naming a problem from it would invent a
    /// cause.</summary>
    public static Found? Find(string buildFolder, long seenTicks,
                              long notBeforeTicks = 0, string? vendor = null)
    {
        try
        {
            var path = LogPath(buildFolder);
            if (path is null) return null;
            var writeTicks = File.GetLastWriteTimeUtc(path).Ticks;
            // WHY: a write time equal to seenTicks counts as already seen, so a log the caller has
            // reported before is never reported twice.
            if (writeTicks <= seenTicks || writeTicks < notBeforeTicks) return null;
            var problem = Problems.FromLog(Tail(path).Split('\n'), vendor);
            return problem is null ? null : new Found(problem, path, writeTicks);
        }
        // WHY: another process may be moving the log mid-read; losing one death
        // report beats crashing the caller.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// WHY: WriteTicks is kept so the caller can pass it back as seenTicks next time.
    /// </summary>
    public sealed record Found(Problem Problem, string Log, long WriteTicks);
}
