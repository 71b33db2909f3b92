using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>
/// A diagnosed problem, shown in plain language, with the fix that opens a link when there is one.
/// The caller decides what "back" means and wires it.
/// </summary>
public sealed class ProblemPageViewModel : ViewModelBase
{
    private readonly Action back;

    public ProblemPageViewModel(MainViewModel main, Problem problem, Action back, bool crashed)
    {
        this.back = back;
        Problem = problem;
        Crashed = crashed;
        // Only a fix that opens a link is offered; other kinds of fix are not shown here.
        Fix = problem.Fixes.FirstOrDefault(f => f.Kind == FixKind.DriverPage);

        // The button is enabled only when that fix has a link; without a window host the click
        // does nothing.
        FixCommand = new Command(() => { if (Fix?.Link is { } url) main.Host?.Open(url); }, () => Fix?.Link is not null);
        CloseCommand = new Command(Close);
    }

    public Problem Problem { get; }

    // Whether the page reports a crash of the last game played.
    public bool Crashed { get; }

    public Fix? Fix { get; }

    public string Headline => Tr.T(Problem.Headline);
    public string Detail => Tr.T(Problem.Detail);
    public string FixLabel => Fix is { } fix ? Tr.T(fix.Label) : "";

    /// <summary>
    /// A crash report names the last play; any other problem reassures the user about the other
    /// versions.
    /// </summary>
    public string Sub => Crashed
        ? Tr.T("This was the last time you played. Your saves are not touched.")
        : Tr.T("Your other versions and your saves are not touched.");

    public Command FixCommand { get; }
    public Command CloseCommand { get; }

    private void Close() => back();
}
