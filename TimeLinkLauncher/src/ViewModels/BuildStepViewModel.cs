/*
 * Runs the external build tools for one job and shows their progress as a row per stage, a
 * percentage and a time-left estimate. Run starts the process on a background task and posts each
 * stdout line to Line and each stderr line to ErrorLine on the UI thread; both append to the log,
 * and Line also feeds BuildProgress and calls Update. Update recomputes every row from the parsed
 * stages and the clock, and a one-second timer calls it too. When the process exits, Exited goes
 * either to Complete, which records the build in the registry and opens the ready page, or to
 * Fail, which opens the problem page. Replay pushes a stored log through the same Line path with
 * stored times, and StopBuildViewModel is the confirm dialog that may call Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>
/// One stage row on the build page; State holds one of "wait", "run", "done", "skip" or "fail", and
/// each Is flag is read from it so a view can bind one flag per look.
/// </summary>
public sealed class StageRowViewModel : ViewModelBase
{
    private readonly string name;
    /// <summary>
    /// A row starts empty and in "wait" until Update fills it in.
    /// </summary>
    private string detail = "", time = "", timeFaint = "", state = "wait";

    public StageRowViewModel(string id, string name) { Id = id; this.name = name; }

    public string Id { get; }
    /// <summary>
    /// The stored name goes through Tr.T on every read rather than once at construction.
    /// </summary>
    public string Name => Tr.T(name);

    public string Detail { get => detail; set => Set(ref detail, value); }
    public string Time { get => time; set => Set(ref time, value); }
    public string TimeFaint { get => timeFaint; set => Set(ref timeFaint, value); }

    public string State
    {
        get => state;
        // The five flags are raised only when Set reports a real change, since each one depends on
        // state alone.
        set { if (Set(ref state, value)) RaiseAll(nameof(IsWait), nameof(IsRun), nameof(IsDone), nameof(IsSkip), nameof(IsFail)); }
    }

    public bool IsWait => state == "wait";
    public bool IsRun => state == "run";
    public bool IsDone => state == "done";
    public bool IsSkip => state == "skip";
    public bool IsFail => state == "fail";
}

/// <summary>
/// Runs one job once and carries it through to the end.
/// </summary>
public sealed class BuildStepViewModel : ViewModelBase, IWizardPage
{
    /// <summary>
    /// Display names by stage id; ids missing here fall back to the stage's own title or id where
    /// the lookup is made.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        ["download"] = Tr.N("Download tools"), ["read"] = Tr.N("Read the game files"),
        ["lift"] = Tr.N("Translate"), ["compile"] = Tr.N("Compile"),
        ["finish"] = Tr.N("Finish"), ["shaders"] = Tr.N("Prepare shaders"),
    };

    private readonly BuildProgress progress;
    private readonly BuildClock clock;
    private readonly BuildLog log = new();
    private readonly Stopwatch watch = new();
    /// <summary>
    /// One source for the page's whole life: Run hands its token to the running tools and Stop
    /// cancels it.
    /// </summary>
    private readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// Null when the page is built for a replay, which is why every use goes through ?.
    /// </summary>
    private readonly DispatcherTimer? ticker;

    private string? lastError;
    private TimeSpan? fixedTime;       // set while replaying a stored log
    /// <summary>
    /// fsr records whether the command line really asks for FSR, which can differ from the setting.
    /// </summary>
    private bool showLog, running, fsr;

    public BuildStepViewModel(BuildJob job, bool start = true)
    {
        Job = job;

        var settings = job.Service.Settings;
        // The same worker count goes to both the progress model and the clock.
        int workers = SettingsStepViewModel.BuildThreads(settings);
        progress = new BuildProgress(download: true, shaders: settings.PrepareShaders, update: false, threads: workers);
        clock = new BuildClock(workers);
        // Download is marked before any tool line arrives; Update also always shows the download
        // row as done, since tools come from step 1 or are already on this PC.
        progress.Download(1);

        // One row per stage in stage order, which Update relies on when it zips stages with rows.
        Rows = progress.Stages.Select(st => new StageRowViewModel(st.Id, Names.GetValueOrDefault(st.Id, st.Title))).ToList();
        // Stage boundaries on the overall bar: stages starting at 0, 0.1 and 0.4 give notches at
        // 0.1 and 0.4.
        Notches = progress.Stages.Skip(1).Select(st => st.Start).ToList();

        ToggleLogCommand = new Command(() => ShowLog = !showLog);
        // Cancel does not stop anything itself; it only opens the confirm dialog.
        CancelCommand = new Command(() => Job.Main.Modal = new StopBuildViewModel(this));

        // The first two log lines record launcher version, verb, version, channel and settings;
        // null memory or workers print as "automatic".
        log.Add($"timeLink Launcher {typeof(BuildStepViewModel).Assembly.GetName().Version?.ToString(3)}: {job.Verb.Trim().ToLowerInvariant()} {job.Version} ({job.Channel})");
        log.Add($"settings: memory {(settings.MemoryGb is { } m ? m.ToString() + " GB" : "automatic")}, workers {(settings.BuildWorkers is { } w ? (object)w : "automatic")}, {Languages.NameOf(settings.Language)}{(settings.Dlss ? ", DLSS" : "")}{(settings.Fsr ? ", FSR 4" : "")}");

        // A replay starts no tools: the stored log says every line itself, at the
        // time it was first said, and a timer would only put fresh times on it.
        if (start)
        {
            ticker = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Update());
            Run();
        }
        // Runs in both cases so the rows show their first state at once.
        Update();
    }

    // ------------------------------------------------------------------ page

    public BuildJob Job { get; }
    public int Step => 3;
    public bool Finished => false;     // the completed screen is ReadyViewModel

    public IReadOnlyList<StageRowViewModel> Rows { get; }
    public IReadOnlyList<double> Notches { get; }
    public BuildProgress Progress => progress;
    public BuildLog Log => log;

    public string Title => Job.Kind switch
    {
        JobKind.Rebuild => Tr.F("Rebuilding {0}", Job.Shown),
        JobKind.Update => Tr.F("Updating to {0}", Job.Shown),
        _ => Tr.F("Building {0}", Job.Shown),
    };

    public double Overall => progress.Overall;
    /// <summary>
    /// Floor keeps 99.7% at "99%", so "100%" appears only when overall reaches 1.
    /// </summary>
    public string Percent => ((int)Math.Floor(progress.Overall * 100)) + "%";
    /// <summary>
    /// SecondsLeft gives null until the clock can estimate, and the fallback text shows meanwhile.
    /// </summary>
    public string Left => clock.SecondsLeft(progress) is { } s
        ? Tr.F("{0} left", Durations.About(s))
        : Tr.T("Working out the time left");

    // ------------------------------------------------------------------ details

    public bool ShowLog { get => showLog; set { if (Set(ref showLog, value)) RaiseAll(nameof(ShowStages), nameof(LogButton), nameof(LogText)); } }
    public bool ShowStages => !showLog;
    public string LogButton => showLog ? Tr.T("Hide details") : Tr.T("Show details");

    /// <summary>
    /// Rebuilt from the log's tail on every read, filtered by level and search; setters raise it
    /// instead of storing text.
    /// </summary>
    public string LogText => string.Join("\n", log.Tail(level.Level, search));

    public IReadOnlyList<LogLevelChoice> Levels => LogLevelChoice.All;
    private LogLevelChoice level = LogLevelChoice.Of(LogLevel.Info);
    /// <summary>
    /// A null choice falls back to Info.
    /// </summary>
    public LogLevelChoice Level { get => level; set { if (Set(ref level, value ?? LogLevelChoice.Of(LogLevel.Info))) Raise(nameof(LogText)); } }

    private string search = "";
    public string Search { get => search; set { if (Set(ref search, value ?? "")) Raise(nameof(LogText)); } }

    /// <summary>Stay at the end of the log while it grows. True at first, so the end is what waits for the user.</summary>
    private bool following = true;
    /// <summary>
    /// Turning following back on while the log shows refreshes at once; while it is off, Update and
    /// ErrorLine stop refreshing the text.
    /// </summary>
    public bool Following { get => following; set { if (Set(ref following, value) && value && showLog) Raise(nameof(LogText)); } }

    // ------------------------------------------------------------------ commands

    public Command ToggleLogCommand { get; }
    public Command CancelCommand { get; }

    // ------------------------------------------------------------------ running

    /// <summary>True while the build tools run.</summary>
    public bool Running => running;

    private void Run()
    {
        var job = Job;
        var settings = job.Service.Settings;
        // On Linux the FSR license flag comes from the Linux notice setting, elsewhere from the
        // FSR license.
        var request = new BuildRequest(job.Picked.Source, job.InstallDir, settings.Language, job.Service.Work,
            Jobs: settings.BuildWorkers, MemoryGb: settings.MemoryGb, PrepareShaders: settings.PrepareShaders,
            Dlss: settings.Dlss, DlssLicense: settings.DlssLicense, Fsr: settings.Fsr, FsrLicense: job.Main.Linux ? settings.FsrLinuxNotice : settings.FsrLicense);

        MakeGameCommand command;
        try
        {
            // Building the command and creating the folder can throw; those three exception kinds
            // go to Fail before any process starts, so running stays false.
            command = MakeGameCommand.For(job.Tools, request, job.Service.Platform, job.Service.Home, LauncherService.LauncherPath);
            // Read from the final arguments, so it says what will be built, not what was asked.
            fsr = command.Arguments.Contains("--fsr");
            if (request.Fsr && request.FsrLicense && !fsr)
                log.Add("AMD FSR 4: this version's tools carry no AMD FSR API headers, so it is built without FSR 4.");

            // Only the parent of the install folder is created here.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(job.InstallDir))!);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Fail(e.Message); return;
        }

        running = true;
        watch.Start();
        ticker?.Start();
        // Not awaited; every result is posted back through Ui.Post so the view model is only
        // touched on the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                int code = await MakeGameRun.RunAsync(command.StartInfo(),
                    line => Ui.Post(() => Line(line)), line => Ui.Post(() => ErrorLine(line)), cancel.Token);
                // Posted only after RunAsync returns; a cancel lands in the empty catch and posts
                // nothing, as Stop expects.
                Ui.Post(() => Exited(code));
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Any other failure to run becomes a problem page with the exception message.
                Ui.Post(() => Fail(Tr.F("The build tools could not start: {0}", e.Message)));
            }
        });
    }

    public void Line(string line)
    {
        // Feed parses the line and moves progress; the result picks the log form, and a line
        // matching none of these cases is not logged.
        switch (progress.Feed(line))
        {
            case MakeGameLine.Plain p: log.Add(p.Text); break;
            case MakeGameLine.Stage s: log.Add($"[{Names.GetValueOrDefault(s.Id, s.Id)}] {s.Text}"); break;
            case MakeGameLine.Error e: log.Add($"error: {e.Text}"); break;
            case MakeGameLine.NotPrepared: log.Add(line); break;
        }
        Update();
    }

    private void ErrorLine(string line)
    {
        // Some of stderr is stage output and not an error, but a level says which it was.
        if (!string.IsNullOrWhiteSpace(line) && LogLevels.Of(line) <= LogLevel.Info) lastError = line.Trim();
        // Every stderr line is logged; lastError keeps only the latest one that passed the level
        // test, as Exited's fallback message.
        log.Add(line);
        // No Update here, since stderr is not fed to the progress parser.
        if (showLog && following) Raise(nameof(LogText));
    }

    /// <summary>
    /// A replay has no process, so its caller reports the stored exit code through this.
    /// </summary>
    public void ReplayExit(int code) => Exited(code);

    private void Exited(int code)
    {
        running = false;
        ticker?.Stop();
        Update();

        // Both are needed: a zero exit without a finished parse still fails.
        if (progress.Finished && code == 0) { Complete(); return; }
        // Message order: the parser's error, then the last kept stderr line, then a generic text
        // with the code.
        Fail(progress.Error ?? lastError ?? Tr.F("make_game.py stopped with exit code {0} without saying why.", code));
    }

    /// <summary>Recomputed rather than recorded: the 1 Hz timer calls it at the real moment, and a replay stamps the stored time onto <see cref="fixedTime"/> before each line.</summary>
    public void Update()
    {
        // During a replay the stored time wins, since the stopwatch never starts there.
        clock.Observe(progress, fixedTime ?? watch.Elapsed);
        // Pairs by position, relying on Rows having been made from these stages in order.
        foreach (var (stage, row) in progress.Stages.Zip(Rows))
        {
            // The download row is always done, whatever the stage state says.
            if (stage.Id == "download")
            {
                row.State = "done";
                row.Detail = Job.ToolsDownloaded ? Tr.T("Downloaded in step 1") : Tr.T("Already on this PC");
                row.Time = Job.ToolsDownloaded ? Durations.Clock(Job.ToolsTime) : "";
                row.TimeFaint = "";
                continue;
            }

            var stageTime = clock.Of(stage.Id);
            switch (stage.State)
            {
                case StageState.Done:
                    row.State = "done";
                    row.Detail = stage.Note ?? Tr.T("Done");
                    row.Time = stageTime is { } spent ? Durations.Clock(spent) : "";
                    row.TimeFaint = "";
                    break;
                case StageState.Running:
                    row.State = "run";
                    // Progress inside the running stage: Start 0.4, Weight 0.3, overall 0.55 gives
                    // 0.15 / 0.3 = 0.5, shown as "50%"; Clamp holds it in 0..1 and zero weight
                    // shows 0.
                    double inStage = stage.Weight > 0 ? Math.Clamp((progress.Overall - stage.Start) / stage.Weight, 0, 1) : 0;
                    row.Detail = stage.Note ?? (stage.Id == "finish" ? Tr.T("Writing the game folder") : $"{(int)(inStage * 100)}%");
                    row.Time = stageTime is { } soFar ? Durations.Clock(soFar) : "";
                    row.TimeFaint = clock.Estimate(progress, stage) is { } expected ? " / " + Durations.Roughly(expected) : "";
                    break;
                case StageState.Skipped:
                    row.State = "skip";
                    row.Detail = stage.Note ?? Tr.T("At the game's first start");
                    row.Time = "";
                    row.TimeFaint = Tr.T("Skipped");
                    break;
                default:
                    // A pending row turns "fail" only when progress has an error and this is the
                    // current stage.
                    row.State = progress.Error != null && progress.Current == stage.Id ? "fail" : "wait";
                    row.Detail = "";
                    row.Time = "";
                    row.TimeFaint = clock.Estimate(progress, stage) is { } forecast ? Durations.Roughly(forecast) : "";
                    break;
            }
        }
        RaiseAll(nameof(Overall), nameof(Percent), nameof(Left));
        if (showLog && following) Raise(nameof(LogText));
    }

    // ------------------------------------------------------------------ ending

    public void Stop()
    {
        // Cancel lets go at once and leaves no exit to hear (MakeGameRun). Everything caught so far stays for the next try.
        running = false;
        ticker?.Stop();
        cancel.Cancel();
        // Goes home, not to the problem page, since no exit will be posted after the cancel.
        Job.Main.ShowHome();
        Job.Main.ShowToast(Tr.T("Build stopped."));
    }

    private void Fail(string why)
    {
        running = false;
        ticker?.Stop();

        // The stage named on the problem page: the current one, else the last done one, else "the
        // build".
        var stage = progress.Stages.FirstOrDefault(s => s.Id == progress.Current)
                    ?? progress.Stages.LastOrDefault(s => s.State == StageState.Done);
        int percent = (int)Math.Floor(progress.Overall * 100);
        Job.Main.Navigate(new ProblemViewModel(this, why, stage is { } s ? Tr.T(Names.GetValueOrDefault(s.Id, s.Title)) : Tr.T("the build"), percent));
    }

    private void Complete()
    {
        var job = Job;
        var service = job.Service;
        var registry = service.Registry;
        var picked = job.Picked;

        // Checked before Add, and passed to it, so the very first build is known as such.
        bool wasEmpty = registry.Builds.Count == 0;
        // An update replaces its old entry only while that entry is still in the registry;
        // otherwise it is added like a new build.
        var entry = job.Kind == JobKind.Update && job.Replaces is { } old && registry.Find(old.Id) is not null
            ? registry.Replace(old.Id, job.InstallDir, job.Version, job.Channel)
            : registry.Add(job.InstallDir, job.Version, job.Channel, job.Version, wasEmpty);

        // A folder source stores romfs and exefs and clears Nup; any other source stores the
        // picked path and clears both folders.
        if (picked.Source is BuildSource.Folders f) { entry.Nup = null; entry.Romfs = f.Romfs; entry.Exefs = f.Exefs; }
        else { entry.Nup = picked.Path; entry.Romfs = entry.Exefs = null; }

        entry.Dlss = service.Settings.Dlss && service.Settings.DlssLicense;    // what this build was made with
        // FSR is recorded from the built command, not from the setting.
        entry.Fsr = fsr;
        entry.Bytes = null;
        string? banner = null;
        // A failed save does not stop completion; its message becomes a banner on the ready page.
        try { registry.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { banner = Tr.F("The list of builds could not be saved: {0}", e.Message); }
        service.PruneTools();

        // The time shown is the clock's elapsed build time plus the tool download time.
        job.Main.Navigate(new ReadyViewModel(job.Main, entry, job.Kind, job.From, clock.Elapsed + job.ToolsTime, banner));
    }

    /// <summary>Feeds a stored log through the same parser, one line at a time, each at the time it was first said.</summary>
    public void Replay(IEnumerable<(string Text, TimeSpan At)> lines)
    {
        foreach (var (text, at) in lines)
        {
            // Set before Line so the Update inside it uses this line's stored time; it stays at
            // the last time afterwards.
            fixedTime = at;
            Line(text);
        }
    }

    /// <summary>The run is over, not what it ended: stopping, an exit code 0 without the summary, and an exit with none are all endings.</summary>
    public string Report(string why)
    {
        var s = Job.Service.Settings;
        var b = new StringBuilder();
        b.AppendLine($"timeLink Launcher {typeof(BuildStepViewModel).Assembly.GetName().Version?.ToString(3)}: {Job.Verb.Trim()} {Job.Version} ({Job.Channel})");
        // GPU names are joined with "and" and left out when there are none.
        b.AppendLine($"{RuntimeInformation.OSDescription}, {SystemInfo.MemoryGb()} GB, {SystemInfo.Threads()} threads" + (Job.Service.Gpus.Count > 0 ? ", " + string.Join(" and ", Job.Service.Gpus) + " GPU" : ""));
        // What was asked, then what became of it: an FSR that was asked but not built is the report's whole question.
        b.AppendLine($"settings: memory {(s.MemoryGb is { } m ? m.ToString() + " GB" : "automatic")}, workers {(s.BuildWorkers is { } w ? (object)w : "automatic")}, "
            + $"shaders {(s.PrepareShaders ? "now" : "at first start")}, DLSS {(s.Dlss ? "on" : "off")}, "
            + $"FSR 4 {(fsr ? "on" : s.Fsr ? "asked, not built" : "off")}");
        b.AppendLine("stopped: " + why);
        b.AppendLine();
        // Only the last 200 log lines go into the report.
        foreach (string l in log.Last(200)) b.AppendLine(l);
        return b.ToString();
    }
}

public sealed class StopBuildViewModel : ViewModelBase
{
    private BuildStepViewModel build;

    public StopBuildViewModel(BuildStepViewModel build)
    {
        this.build = build;
        KeepCommand = new Command(() => build.Job.Main.Modal = null);
        // The modal is closed first, then Stop goes home and shows the toast.
        StopCommand = new Command(() => { build.Job.Main.Modal = null; build.Stop(); });
    }

    public string Sub => Tr.F("The tools and the files read so far are kept, so building {0} again starts faster.", build.Job.Shown);
    public Command KeepCommand { get; }
    public Command StopCommand { get; }
}
