/*
 * A view model for the wizard step where the user picks a game dump while the builder toolchain is
 * fetched in the background. The constructor starts three background jobs: a system requirements
 * check, the tools download (unless told not to) and a scan for game files. Each job posts its
 * result through Ui.Post before it touches state. Once the toolchain is on the job and rows exist,
 * CheckAllAsync runs each unchecked row through a check command, one at a time, and picks the
 * first one that passes. The picked file and the toolchain are handed to the shared BuildJob, and
 * Next stays disabled until both are ready.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>step 2 of the build wizard: the game file, and the toolchain it
/// needs, which are the same step because the second is useless without the
/// first</summary>
public sealed partial class FilesStepViewModel : ViewModelBase, IWizardPage
{
    /// <summary>
    /// Registers itself as job.Files. Passing tools: false skips starting a download, so
    /// ShowToolsAt can report one already under way.
    /// </summary>
    public FilesStepViewModel(BuildJob job, bool tools = true)
    {
        Job = job;
        job.Files = this;
        BackCommand = new Command(Back);
        NextCommand = new Command(Next, () => CanNext);
        BrowseCommand = new Command(() => BrowseAsync());
        FoldersCommand = new Command(() => FoldersAsync());
        // Enabled only after a failure. RaiseTools calls Changed so the button re-reads this.
        RetryCommand = new Command(StartTools, () => toolsFailed);
        RequirementsCommand = new Command(() => Main.Host?.Open(SystemRequirements.Url));
        // Runs off the UI thread. A faulted or cancelled check is not IsCompletedSuccessfully and
        // falls back to a Gray result, so the panel never stays on "Checking".
        Task.Run(() => SystemRequirements.Check(job.InstallDir)).ContinueWith(task => Ui.Post(() =>
        {
            requirements = task.IsCompletedSuccessfully
                ? task.Result
                : new RequirementResult(RequirementStatus.Gray, Tr.T("This PC could not be checked"), Tr.T("See the system requirements before building."));
            // All six properties read the one requirements field, so they are raised together.
            RaiseAll(nameof(RequirementsSummary), nameof(RequirementsDetail), nameof(RequirementsGreen), nameof(RequirementsYellow), nameof(RequirementsRed), nameof(RequirementsGray));
        }));
        if (tools) StartTools();
        // The scan runs alongside the download, and either may finish first. ToolsReady and the
        // scan callback each start the checks, so the order does not matter.
        StartSearch();
    }

    public string RequirementsSummary => requirements.Summary;
    public string RequirementsDetail => requirements.Detail;
    public bool RequirementsGray => requirements.Status == RequirementStatus.Gray;
    public bool RequirementsGreen => requirements.Status == RequirementStatus.Green;
    public bool RequirementsYellow => requirements.Status == RequirementStatus.Yellow;
    public bool RequirementsRed => requirements.Status == RequirementStatus.Red;
    public Command RequirementsCommand { get; }

    public BuildJob Job { get; }

    private MainViewModel Main => Job.Main;
    private LauncherService Service => Job.Service;

    public int Step => 1;
    public bool Finished => false;
    public string Sub =>
        Job.Kind == JobKind.Update
        ? Tr.F("Updating {0} to {1}. The file you built it from is picked; pick another if it moved.", Job.ShownFrom, Job.Shown)
        : Tr.T("Pick your dump of the game. timeLink reads it on this PC; nothing is uploaded.");

    public string ToolsTitle => Tr.F("Builder tools for {0}", Job.Shown);

    /// <summary>
    /// Restarted by each StartTools, so the time estimate covers only the current attempt.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch toolsClock = new(); // for the seconds left
    private bool checking; // one verification pass at a time
    /// <summary>
    /// A placeholder shown until the requirements task posts its result.
    /// </summary>
    private RequirementResult requirements = new(RequirementStatus.Gray, Tr.T("Checking this PC…"), Tr.T("Checking OS, memory, storage and Vulkan support."));

    #region the tools

    private double toolsFraction;
    private long toolsTotal;
    private bool toolsDone;
    private bool toolsFailed;
    private string? toolsProblem;

    public double ToolsFraction
    {
        get => toolsFraction;
        private set => Set(ref toolsFraction, value);
    }

    public bool ToolsDone => toolsDone;
    public bool ToolsFailed => toolsFailed;
    public bool ToolsBusy => !toolsDone && !toolsFailed;
    /// <summary>
    /// Busy is split by whether a size is known yet: Measured once a progress report gave a total,
    /// Looking while the total is still 0.
    /// </summary>
    public bool ToolsMeasured => ToolsBusy && toolsTotal > 0;
    public bool ToolsLooking => ToolsBusy && toolsTotal == 0;

    /// <summary>the line under the progress bar: what failed, what is done, or
    /// how much is downloaded and roughly how long is left</summary>
    public string ToolsNote
    {
        get
        {
            if (toolsFailed) return Tr.F("The download stopped: {0}", toolsProblem);
            if (toolsDone)
                return Job.ToolsDownloaded
                    ? Tr.F("Downloaded, {0}. Kept for this version's updates.", Durations.Size(toolsTotal))
                    : Tr.T("Already on this PC. Kept for this version's updates.");
            if (toolsTotal == 0) return Tr.T("Looking for this version's tools…");
            // The downloaded amount is derived from fraction times total. Shifting right by 20
            // gives whole MiB, e.g. 0.5 of 314572800 bytes is 157286400, shown as 150.
            var got = (long)(toolsFraction * toolsTotal);
            var note = Tr.F("{0} of {1}", got >> 20, Durations.Size(toolsTotal));
            var seconds = toolsClock.Elapsed.TotalSeconds;
            // No estimate before 2% and 2 seconds, when the extrapolation would swing wildly.
            if (toolsFraction > 0.02 && seconds > 2)
            {
                // Linear extrapolation: elapsed over fraction is the projected total time, times
                // the fraction still missing. E.g. 10 s at 0.25 projects 40 s, so 30 s left.
                var left = seconds / toolsFraction * (1 - toolsFraction);
                // Under 90 s it is shown in seconds, never below 1. Otherwise it is in minutes
                // with Math.Round, which rounds halves to even, so 150 s shows as 2 min.
                note += left < 90
                    ? Tr.F(", about {0} s left", Math.Max(1, (int)Math.Round(left)))
                    : Tr.F(", about {0} min left", (int)Math.Round(left / 60));
            }
            return note;
        }
    }

    private void StartTools()
    {
        // The failure state is cleared and raised before the task starts, so Retry disables at
        // once and the bar shows as busy again.
        toolsFailed = false;
        toolsProblem = null;
        toolsTotal = 0;
        ToolsFraction = 0;
        RaiseTools();
        toolsClock.Restart();
        var token = Job.Cancel.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Each progress report is posted separately, so Progress and ToolsReady always run
                // on the UI side.
                var tools = await DownloadToolsAsync(p => Ui.Post(() => Progress(p)), token);
                Ui.Post(() => ToolsReady(tools));
            }
            catch (Exception e)
            {
                // Any exception, cancellation included, ends up as a failed download showing its
                // message.
                Ui.Post(() =>
                {
                    toolsFailed = true;
                    toolsProblem = e.Message;
                    RaiseTools();
                });
            }
        }, token);
    }

    private partial Task<Toolchain> DownloadToolsAsync(Action<ToolsDownloadProgress> progress, CancellationToken token);

    /// <summary>
    /// Fetches or finds the toolchain for the job's version from the service's tool and release
    /// sources.
    /// </summary>
    private partial Task<Toolchain> DownloadToolsAsync(Action<ToolsDownloadProgress> progress, CancellationToken token) =>
        ToolsSource.EnsureAsync(Service.Tools, Service.Releases, Job.Version, progress, token);

    private void Progress(ToolsDownloadProgress p)
    {
        // Reports with a total of 0 leave the UI in the "looking" state. The first positive total
        // marks the job as downloaded, which ToolsNote uses to choose between "Downloaded" and
        // "Already on this PC".
        if (p.Total > 0)
        {
            toolsTotal = p.Total;
            Job.ToolsDownloaded = true;
        }
        ToolsFraction = p.Fraction;
        RaiseAll(nameof(ToolsNote), nameof(ToolsMeasured), nameof(ToolsLooking));
    }

    /// <summary>
    /// Stores the toolchain and its elapsed time on the job, then starts checking rows that may
    /// have arrived before the tools.
    /// </summary>
    private void ToolsReady(Toolchain t)
    {
        Job.Tools = t;
        Job.ToolsTime = toolsClock.Elapsed;
        toolsDone = true;
        ToolsFraction = 1;
        RaiseTools();
        // Not awaited. It returns at once if a pass is already running, and that pass sees the new
        // tools on its next command.
        CheckAllAsync();
    }

    /// <summary>
    /// Refreshes every tool-derived binding, plus the Retry and Next commands.
    /// </summary>
    private void RaiseTools()
    {
        RaiseAll(nameof(ToolsDone), nameof(ToolsFailed), nameof(ToolsBusy), nameof(ToolsMeasured), nameof(ToolsLooking), nameof(ToolsNote));
        RetryCommand.Changed();
        RaiseNext();
    }

    /// <summary>shows a download already under way for this job</summary>
    public void ShowToolsAt(double fraction, long total)
    {
        toolsTotal = total;
        Job.ToolsDownloaded = true;
        // A fraction of 1 or more counts as finished.
        toolsDone = fraction >= 1;
        ToolsFraction = fraction;
        RaiseTools();
    }

    #endregion

    #region the game file

    /// <summary>every game file this PC holds; the list is in the middle of the
    /// window and everything below it follows the one you pick</summary>
    public ObservableCollection<GameFileViewModel> Files { get; } = new();

    /// <summary>still looking; goes when the scan reports</summary>
    private bool searching = true;
    /// <summary>
    /// Shows as searching only while the scan is pending and nothing has been added yet, so a
    /// dropped file hides it early.
    /// </summary>
    public bool Searching => searching && Files.Count == 0;
    public bool NothingFound => !searching && Files.Count == 0;

    private GameFileViewModel? picked;

    /// <summary>the file the build is made from. Setting it moves the check
    /// mark and hands the file to the job.</summary>
    public GameFileViewModel? Picked
    {
        get => picked;
        set
        {
            var old = picked;
            // Set returns false for the same value, which skips all notifications. Otherwise both
            // the old and the new row are told, so the check mark moves.
            if (!Set(ref picked, value)) return;
            old?.PickedChanged();
            value?.PickedChanged();
            Job.Picked = value?.File;
            RaiseNext();
        }
    }

    private void StartSearch()
    {
        // what last worked is its own row, instead of the scan soon finding it
        // as a plain file lower in the list
        var remembered = Remembered();
        var token = Job.Cancel.Token;
        _ = Task.Run(() =>
        {
            var found = GameFiles.Find(GameFiles.Places(Service.Platform));
            Ui.Post(() =>
            {
                // The token given to Task.Run only stops the scan from starting. This check drops
                // a result that lands after the job was cancelled.
                if (token.IsCancellationRequested) return;
                searching = false;
                // The remembered file goes to the top and is picked. When the scan finds the same
                // folder, Add reuses that row instead of listing it twice.
                if (remembered is not null) Add(remembered, pick: true, first: true);
                foreach (var f in found) Add(f);
                RaiseAll(nameof(Searching), nameof(NothingFound));
                if (Job.Tools is not null) CheckAllAsync(); // the scan can land after the tools
            });
        }, token);
    }

    /// <summary>what the last attempt at this update was built from, if the
    /// machine still has it</summary>
    private FoundGameFile? Remembered()
    {
        var last = Job.Replaces;
        var settings = Service.Settings;
        // A Nup from the last attempt wins. The Nup in settings is used only when that attempt has
        // no Romfs, which includes having no attempt at all. E.g. an attempt with Romfs set and
        // Nup null skips the Nup path and uses its own Romfs/Exefs.
        var nup = last?.Nup ?? (last?.Romfs is null ? settings.Nup : null);
        if (nup is not null && File.Exists(nup)) return GameFiles.FromPath(nup, "Last used");
        var (romfs, exefs) = last?.Romfs is not null ? (last.Romfs, last.Exefs) : (settings.Romfs, settings.Exefs);
        // Both folders must be known. Whether they hold the game is left to FromFolders.
        return romfs is null || exefs is null ? null : GameFiles.FromFolders(romfs, exefs, "Last used");
    }

    private GameFileViewModel Add(FoundGameFile f, bool pick = false, bool first = false)
    {
        // A row counts as a duplicate when its path is in the same folder and its Exefs is equal.
        // A duplicate is reused where it stands, even with first set.
        var existing = Files.FirstOrDefault(x => BuildRegistry.SameFolder(x.File.Path, f.Path) && x.File.Exefs == f.Exefs);
        if (existing is null)
        {
            existing = new GameFileViewModel(this, f);
            if (first) Files.Insert(0, existing); else Files.Add(existing);
        }
        if (pick) Picked = existing;
        RaiseAll(nameof(Searching), nameof(NothingFound));
        return existing;
    }

    /// <summary>checks, one at a time, every file that has not been checked yet</summary>
    private async Task CheckAllAsync()
    {
        // Needs the toolchain. The checking flag keeps a second caller from starting a parallel
        // loop.
        if (checking || Job.Tools is not { } tools) return;
        checking = true;
        var token = Job.Cancel.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The list is searched again on every pass, so rows added during an await are
                // checked in the same loop.
                var next = Files.FirstOrDefault(f => f.Check is null);
                if (next is null) break;
                var command = MakeGameCommand.ForCheck(
                    tools, next.File.Source, Service.Platform, Service.Home, LauncherService.LauncherPath, Service.Work);
                // Each result is stored on its row, which also stops that row from being picked up
                // again.
                next.Check = await Task.Run(() => MakeGameRun.CheckAsync(command, token), token);
                if (ReferenceEquals(picked, next) && !next.Ok) Picked = null; // no longer eligible
                if (picked is null && next.Ok) Picked = next; // the first eligible dump is the one to build
                RaiseNext();
            }
        }
        catch (OperationCanceledException) { }
        finally { checking = false; } // a new file or a new Tools picks up where it stopped
    }

    private async Task BrowseAsync()
    {
        if (Main.Host is null) return;
        var file = await Main.Host.PickFileAsync(Tr.T("Your game file (.nup or .nx)"), ["*.nup", "*.nx"]);
        if (file is null) return;
        // FromPath returns null for anything it does not recognise. A recognised file goes to the
        // top and is picked.
        if (GameFiles.FromPath(file, "Browsed") is { } found) Picked = Add(found, pick: true, first: true);
        else Main.ShowToast(Tr.T("That is not a .nup or .nx file."));
        CheckAllAsync();
    }

    private async Task FoldersAsync()
    {
        if (Main.Host is null) return;
        var first = await Main.Host.PickFolderAsync(
            Tr.T("The game's romfs folder, or the folder holding romfs and exefs"), null);
        if (first is null) return;
        // The first folder is tried as the parent of romfs and exefs. If it is not recognised, it
        // is taken as romfs and a second dialog asks for exefs, starting in its parent folder.
        var folder = GameFiles.FromPath(first, "Picked");
        if (folder is null)
        {
            var exefs = await Main.Host.PickFolderAsync(Tr.T("The game's exefs folder"), Path.GetDirectoryName(first));
            if (exefs is null) return;
            folder = GameFiles.FromFolders(first, exefs, "Picked");
        }
        if (folder is not null) Add(folder, pick: true, first: true);
        else Main.ShowToast(Tr.T("Those are not the game's romfs and exefs folders."));
        CheckAllAsync();
    }

    /// <summary>what was dropped on the window: the .nup itself, or a folder
    /// that holds one of the games romfs and exefs</summary>
    public void Dropped(IReadOnlyList<string> paths)
    {
        var took = false;
        // Each recognised path is added at the top and picked, so the last one recognised ends up
        // picked. Unrecognised paths are skipped quietly unless none was taken.
        foreach (var path in paths)
        {
            if (GameFiles.FromPath(path, "Dropped on the window") is not { } found) continue;
            Add(found, pick: true, first: true);
            took = true;
        }
        if (!took) Main.ShowToast(Tr.T("Drop a .nup or .nx file, or the folder holding romfs and exefs."));
        CheckAllAsync();
    }

    #endregion

    #region the wizard

    /// <summary>the tools are there and the picked game file is eligible</summary>
    public bool CanNext => toolsDone && (picked?.Ok == true);

    /// <summary>why the button is not enabled, in words</summary>
    public string Hint => CanNext ? Tr.T("Ready for the settings.")
        : !toolsDone && picked?.Ok != true ? Tr.T("Next waits for the tools download and a supported game file.")
        : !toolsDone ? Tr.T("Next waits for the tools download.")
        : Tr.T("Pick a supported game file to go on.");

    private void RaiseNext() { RaiseAll(nameof(CanNext), nameof(Hint)); NextCommand.Changed(); }

    public Command BackCommand { get; }
    public Command NextCommand { get; }
    public Command BrowseCommand { get; }
    public Command FoldersCommand { get; }
    public Command RetryCommand { get; }

    private void Back()
    {
        Job.Stop();
        Main.ShowHome();
    }

    /// <summary>
    /// Reuses a settings step already on the job, so going back and forward again keeps its state.
    /// </summary>
    private void Next()
    {
        if (!CanNext) return;
        Main.Navigate(Job.Settings ?? new SettingsStepViewModel(Job));
    }

    #endregion
}
