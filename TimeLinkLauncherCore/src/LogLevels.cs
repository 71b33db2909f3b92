/*
 * Reads a log line's level from its leading tag: a line starting "error: " is an error, a
 * bracketed level tag may follow an optional "[hos ...] " prefix, and untagged lines are Info.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TimeLinkLauncher.Core;

/// <summary>Which level a log line was written at, from the tag at its front.</summary>
public static class LogLevels
{
    private static readonly Regex Tag =
        new(@"^(?:\[hos [^\]\r\n]*\] )?\[(error|warn|debug|trace)\] ", RegexOptions.CultureInvariant);

    public static LogLevel Of(string line)
    {
        if (line.StartsWith("error: ", System.StringComparison.Ordinal))
            return LogLevel.Error;
        var m = Tag.Match(line);
        // The regex captures only the four tag words, so "trace" takes the default arm; "[hos 3]
        // [warn] x" gives Warning.
        return m.Success
            ? m.Groups[1].Value switch { "error" => LogLevel.Error, "warn" => LogLevel.Warning, "debug" => LogLevel.Debug, _ => LogLevel.Trace }
            : LogLevel.Info;
    }

    public static string Name(LogLevel level) => level switch
    {
        LogLevel.Error => "Errors", LogLevel.Warning => "Warnings",
        LogLevel.Info => "Info", LogLevel.Debug => "Debug", _ => "Trace",
    };

    public static IReadOnlyList<LogLevel> All { get; } =
        [LogLevel.Error, LogLevel.Warning, LogLevel.Info, LogLevel.Debug, LogLevel.Trace];
}
