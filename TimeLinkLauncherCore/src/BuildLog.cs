using System;
using System.Collections.Generic;
using System.Linq;

namespace TimeLinkLauncher.Core;

/// <summary>A build's log lines, with the level each was written at so a view can show few of them.</summary>
public sealed class BuildLog
{
    private readonly List<string> lines = new();
    private readonly List<LogLevel> levels = new();

    public void Add(string line)
    {
        var level = LogLevels.Of(line);
        // Both lists are changed under one lock so index i always pairs a line with its level;
        // lines may arrive from several threads.
        lock (lines) { lines.Add(line); levels.Add(level); }
    }

    public int Count { get { lock (lines) return lines.Count; } }

    /// <summary>The last few lines, in order.</summary>
    public IReadOnlyList<string> Last(int limit)
    {
        // A limit above the count returns every line; a limit of zero or below returns none.
        lock (lines) return lines.Skip(Math.Max(0, lines.Count - limit)).ToList();
    }

    /// <summary>Up to <paramref name="limit"/> of the newest lines at or above the severity of <paramref name="most"/>,
    /// holding <paramref name="search"/> (trimmed, ignoring case) when one is given, oldest first.</summary>
    public IReadOnlyList<string> Tail(LogLevel most, string? search = null, int limit = 500)
    {
        var needle = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        var shown = new List<string>();
        lock (lines)
        {
            // The scan goes newest first so it can stop once limit matches are found, without
            // reading the whole log.
            for (int i = lines.Count - 1; i >= 0 && shown.Count < limit; i--)
            {
                // This relies on LogLevel ordering Error lowest and Trace highest; larger values
                // are less severe and are skipped.
                if (levels[i] > most) continue;
                if (needle is null || lines[i].Contains(needle, System.StringComparison.OrdinalIgnoreCase))
                    shown.Add(lines[i]);
            }
        }
        // Matches were collected newest first; reversing gives the oldest-first order the view
        // shows.
        shown.Reverse();
        return shown;
    }
}
