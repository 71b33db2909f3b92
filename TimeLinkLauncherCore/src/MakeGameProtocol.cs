using System.Globalization;
using System.Text.RegularExpressions;

namespace TimeLinkLauncher.Core;

/// <summary>What make_game.py announces while it works. Announced lines start with "@@" followed by the kind of line and its arguments; everything else is ordinary tool output and is returned as <see cref="MakeGameLine.Plain"/>, except the note that the shaders were not prepared.</summary>
public static class MakeGameProtocol
{
    public static MakeGameLine Parse(string line)
    {
        // Output read from the process can end in a carriage return; trimming it keeps the "@@"
        // prefix test and the last argument exact.
        line = line.TrimEnd('\r');
        if (!line.StartsWith("@@", StringComparison.Ordinal))
        {
            // The prepare-shaders message arrives as "...(%error%): <detail>"; the part in brackets is the reason it gives.
            var no = NotPreparedLine.Match(line);
            return no.Success ? new MakeGameLine.NotPrepared(no.Groups[1].Value) : new MakeGameLine.Plain(line);
        }

        // The kind is everything between "@@" and the first space; a line with no space has the
        // kind alone and empty arguments.
        var space = line.IndexOf(' ');
        var kind = space < 0 ? line[2..] : line[2..space];
        var args = space < 0 ? "" : line[(space + 1)..];
        // Splitting on single spaces means two spaces in a row give an empty field, so a numeric
        // kind with one then fails its count or parse check and comes back as Plain.
        var f = args.Split(' ');

        switch (kind)
        {
            case "stage" when f[0].Length > 0:
                // The title is cut from the raw arguments rather than joined from the fields, so
                // any spacing inside it is kept as sent.
                return new MakeGameLine.Stage(f[0], f.Length > 1 ? args[(f[0].Length + 1)..] : "");
            case "progress" when f.Length == 1 && Number(f[0], out var fraction):
                return new MakeGameLine.Progress(Math.Clamp(fraction, 0, 1));
            // Counts are parsed as long and cast to int; a value beyond int range wraps instead of
            // failing.
            case "plan" when f.Length == 2 && Whole(f[0], out var changed) && Whole(f[1], out var total):
                return new MakeGameLine.Plan((int)changed, (int)total);
            case "file" when f.Length == 3 && Number(f[1], out var seconds):
                return new MakeGameLine.File(f[0], seconds, f[2]);
            case "eta" when f.Length == 1 && Number(f[0], out var seconds):
                return new MakeGameLine.Eta(seconds);
            case "times" when f.Length == 3 && Whole(f[0], out var total) && Whole(f[1], out var compile) && Whole(f[2], out var previous):
                return new MakeGameLine.Times(total, compile, previous);
            // Only "ok" or "bad" make a Check; any other first word falls through to Plain.
            case "check" when f[0] is "ok" or "bad":
                return new MakeGameLine.Check(f[0] == "ok", f.Length > 1 ? args[(f[0].Length + 1)..] : "");
            case "done":
                return new MakeGameLine.Done(args);
            case "error":
                return new MakeGameLine.Error(args);
            default:
                return new MakeGameLine.Plain(line);
        }
    }

    public const string ShadersStage = "shaders";

    // "the shaders were not prepared now ({reason}): {detail}".
    static readonly Regex NotPreparedLine = new(@"^the shaders were not prepared now \((.*)\): ", RegexOptions.CultureInvariant);

    // Number accepts only finite invariant-culture numbers; Whole accepts only integers with an optional sign. A line that fails either is returned as Plain.
    static bool Number(string s, out double v) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);
    static bool Whole(string s, out long v) => long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v);
}
