using System;
using System.Linq;
using System.Threading.Tasks;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>
/// The page a build lands on when it cannot finish. The line is looked up against the known
/// kinds of problem; anything that matches none shows what it said, with the log's tail behind
/// a toggle, and the one fix that can be taken straight away is offered when there is one.
///
/// Copy makes one block of text: the version, this PC's memory and GPU, the current settings,
/// and the log's last 200 lines, ready to paste into a message.
/// </summary>
public sealed class ProblemViewModel : ViewModelBase, IWizardPage
{
    private readonly BuildStepViewModel build;

    public Problem Problem { get; }

    /// <summary>The fix this page can carry out behind the button at the foot; null when there
    /// is none.</summary>
    public Fix? Offer { get; }

    public int Step => 3;
    public bool Finished => false;

    public string Why { get; }
    public string Stage { get; }
    public int Percent { get; }

    public bool Known => Problem.Kind != ProblemKind.Unknown;
    public bool Unknown => !Known;

    public bool Memory => Unknown && Why.Contains("memory", StringComparison.OrdinalIgnoreCase);
    /// <summary>Below the smallest memory choice (4 GB) there is nothing lower to set.</summary>
    public bool CanLowerMemory => build.Job.Service.Settings.MemoryGb is null or > 4;

    public string Head => Known ? Tr.T(Problem.Headline) : Tr.T("make_game.py stopped");
    public string Said => Tr.F("Building {0} stopped in {1}, {2}% of the way through. It said: {3}",
        build.Job.Shown, Stage, Percent, Why);
    public string Body => Known ? Tr.T(Problem.Detail) : Said;
    public string OfferLabel => Offer == null ? "" : Tr.T(Offer.Label);

    private bool showLog;
    public bool ShowLog
    {
        get => showLog;
        set { if (Set(ref showLog, value)) RaiseAll(nameof(LogButton), nameof(LogTail)); }
    }

    public string LogButton => showLog ? Tr.T("Hide details") : Tr.T("Show details");
    public string LogTail => string.Join("\n", build.Log.Tail(LogLevel.Trace));

    public ProblemViewModel(BuildStepViewModel build, string why, string stage, int percent)
    {
        this.build = build;
        Why = why;
        Stage = stage;
        Percent = percent;
        Problem = Problems.FromBuild(why);
        // Only these three fixes can be carried out from this page; any other fix the problem
        // lists is not offered.
        Offer = Problem.Fixes.FirstOrDefault(f => f.Kind
            is FixKind.PickOtherFiles or FixKind.ChooseOtherFolder or FixKind.LowerBuildMemory);

        ToggleLogCommand = new Command(() => ShowLog = !ShowLog);
        // The copy runs without being awaited, so the command returns at once.
        CopyCommand = new Command(() => _ = Copy());
        BackCommand = new Command(() => build.Job.Main.Navigate(build.Job.Settings
            ?? new SettingsStepViewModel(build.Job)));
        // Retry always starts a new build step for the same job rather than reusing this one.
        RetryCommand = new Command(() => build.Job.Main.Navigate(new BuildStepViewModel(build.Job, true)));
        // Offer is fixed in the constructor, so the button's state never needs raising.
        OfferCommand = new Command(TakeOffer, () => Offer != null);
    }

    public Command ToggleLogCommand { get; }
    public Command CopyCommand { get; }
    public Command BackCommand { get; }
    public Command RetryCommand { get; }
    public Command OfferCommand { get; }

    private void TakeOffer()
    {
        var job = build.Job;
        switch (Offer?.Kind)
        {
            case FixKind.PickOtherFiles:
                // Files opens with keep on.
                job.Main.Navigate(job.Files ?? new FilesStepViewModel(job, tools: true));
                break;
            case FixKind.ChooseOtherFolder:
                job.Main.Navigate(job.Settings ?? new SettingsStepViewModel(job));
                break;
            // Settings with the advanced part open.
            case FixKind.LowerBuildMemory:
                // An existing settings page is reused, so the values already entered survive the
                // trip back.
                var s = job.Settings ?? new SettingsStepViewModel(job);
                s.AdvancedOpen = true;
                job.Main.Navigate(s);
                break;
        }
    }

    private async Task Copy()
    {
        // With no host nothing is copied, yet the toast below still says it was.
        if (build.Job.Main.Host is { } host) await host.CopyAsync(build.Report(Why));
        build.Job.Main.ShowToast(Tr.T("Copied: the version, this PC's memory and GPU, "
            + "the settings and the log's last 200 lines."));
    }
}
