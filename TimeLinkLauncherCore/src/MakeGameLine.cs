/*
 * Eleven sealed records nest in and derive from one abstract record, each with its own fields, so
 * a consumer can tell the kinds apart with type patterns in a switch.
 */
namespace TimeLinkLauncher.Core;

/// <summary>
/// Because these are records, two instances of the same case with equal fields compare equal.
/// </summary>
public abstract record MakeGameLine
{
    public sealed record Stage(string Id, string Text) : MakeGameLine;
    public sealed record Progress(double Fraction) : MakeGameLine;
    public sealed record Plan(int Changed, int Total) : MakeGameLine;
    public sealed record File(string Name, double Seconds, string Kind) : MakeGameLine;
    public sealed record Eta(double Seconds) : MakeGameLine;
    public sealed record Times(long Total, long Compile, long Previous) : MakeGameLine;
    public sealed record Check(bool Ok, string Text) : MakeGameLine;
    public sealed record Done(string Folder) : MakeGameLine;
    public sealed record Error(string Text) : MakeGameLine;
    public sealed record NotPrepared(string Reason) : MakeGameLine;
    public sealed record Plain(string Text) : MakeGameLine;
}
