/*
 * The second wizard page of a build job: it edits the stored launcher settings, measures free
 * space where the game will be installed, and starts the build. Nearly every setter writes to
 * job.Service.Settings, saves straight away and raises notifications for the properties derived
 * from that value. Turning on either upscaler without a stored acceptance opens a LicenceViewModel
 * instead, and its callbacks finish or undo the change. Start copies the picked game source into
 * the settings and moves to the build step, but only while space isn't short and both a pick and
 * tools exist.
 */
using Avalonia.Platform.Storage;
using TimeLinkLauncher.Core;
using static TimeLinkLauncher.Core.BuildSource;

namespace TimeLinkLauncher.ViewModels;

public sealed class SettingsStepViewModel : ViewModelBase, IWizardPage
{
    /// <summary>
    /// 45 GiB (45 &lt;&lt; 30 bytes); MeterText writes the same 45 as a literal, so change both
    /// together.
    /// </summary>
    private const long Needed = 45L << 30;

    private readonly LauncherSettings s;
    /// <summary>
    /// Null while space is unknown: Short is then false, MeterFraction is 0 and MeterText leaves
    /// out the free amount.
    /// </summary>
    private long? free;

    public SettingsStepViewModel(BuildJob job)
    {
        Job = job;
        job.Settings = this;
        s = job.Service.Settings;
        MemoryGb = SystemInfo.MemoryGb();
        Threads = SystemInfo.Threads();
        // Automatic (null), then steps of 4 GB up to MemoryGb rounded up to a multiple of 4: 10 GB
        // gives (10 + 3) / 4 = 3 steps, 4, 8 and 12 GB; Math.Max keeps at least the 4 GB step when
        // MemoryGb is 0.
        MemoryChoices = new[] { new Choice(null, Tr.T("Automatic")) }
            .Concat(Enumerable.Range(1, Math.Max(1, (MemoryGb + 3) / 4)).Select(i => new Choice(i * 4, Tr.F("{0} GB", i * 4))))
            .ToList();
        // Automatic, then 1 up to Threads, with at least one entry when Threads is 0.
        WorkerChoices = new[] { new Choice(null, Tr.T("Automatic")) }
            .Concat(Enumerable.Range(1, Math.Max(1, Threads)).Select(i => new Choice(i, Tr.F("{0} at once", i))))
            .ToList();
        LanguageChoices = Languages.All.Select(l => new LanguageChoice(l.Code, Tr.T(l.Name))).ToList();
        BackCommand = new Command(() => Main.Navigate(job.Files ?? new FilesStepViewModel(job, tools: true)));
        // Start is disabled while space is short; the Free setter calls StartCommand.Changed so
        // this predicate is checked again.
        StartCommand = new Command(Start, () => !Short);
        ChangeInstallCommand = new Command(() => ChangeInstallAsync());
        ChangeWorkCommand = new Command(() => ChangeWorkAsync());
        AdvancedCommand = new Command(() => AdvancedOpen = !AdvancedOpen);
        // Measuring here sets Free, so Short and the meter are ready before the page is shown.
        Measure();
    }

    public BuildJob Job { get; }
    private MainViewModel Main => Job.Main;
    public int Step => 2;
    public bool Finished => false;
    public bool Linux => Main.Linux;
    public bool Windows => !Main.Linux;
    public int MemoryGb { get; }
    public int Threads { get; }

    private void Save()
    {
        // IO and access errors are ignored: the value already assigned in memory still applies, it
        // is just not written out.
        try { Job.Service.SaveSettings(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Only when this job is not a rebuild and at least one build is already registered.
    /// </summary>
    public bool ShowSharedSaves => Job.Kind != JobKind.Rebuild && Job.Service.Registry.Builds.Count > 0;
    public string SharedDesc => Tr.F("Every version uses the same saves: {0}.", SaveText.Long(Job.Service.SaveSlots(), DateTime.Now));

    public bool DlssYourGpu => Job.Service.Gpus.Contains("NVIDIA");
    public bool FsrYourGpu => Job.Service.Gpus.Contains("AMD");

    public bool Dlss
    {
        // Reads on while its licence is open, so the switch the click flipped goes back off on Decline.
        get => s.Dlss || Main.Modal is LicenceViewModel { Nvidia: true };
        set
        {
            // Compares with the stored value, not the getter, so the open-licence part of the
            // getter doesn't block this check.
            if (value == s.Dlss) return;
            // Switching on without an accepted licence leaves s.Dlss unchanged; only the accept
            // callback stores the licence and the choice.
            if (value && !s.DlssLicense)
            {
                Main.Modal = new LicenceViewModel(Main, nvidia: true, linux: Linux, accepted: () =>
                {
                    s.DlssLicense = true;
                    s.Dlss = true;
                    Save();
                    RaiseUpscalers();
                }, declined: RaiseUpscalers);
                // A native switch flips before its handler runs: it stays on while the licence is open.
                Raise();
                return;
            }
            // Reached when switching off, or on with the licence accepted earlier; both store the
            // value directly.
            s.Dlss = value;
            Save();
            RaiseUpscalers();
        }
    }

    /// <summary>
    /// Linux keeps its own notice flag, so accepting the Windows licence does not count on Linux,
    /// and the reverse.
    /// </summary>
    private bool FsrKnown => Linux ? s.FsrLinuxNotice : s.FsrLicense;

    /// <summary>
    /// True on Windows and while the job has no tools; only on Linux with tools does
    /// MakeGameCommand decide.
    /// </summary>
    public bool FsrBuildable => Windows || Job.Tools is not { } tools || MakeGameCommand.FsrBuilds(tools, Platform.Linux);

    public bool Fsr
    {
        // A stored true still shows off if the licence or notice is missing, or if this build
        // can't make FSR. The saved choice stays and returns when both hold. On while its licence
        // is open, as Dlss.
        get => (s.Fsr && FsrKnown && FsrBuildable) || Main.Modal is LicenceViewModel { Nvidia: false };
        set
        {
            // Compares with the effective Fsr, unlike Dlss: with s.Fsr stored true but no licence,
            // Fsr reads false, so switching on still opens the licence. Switching on is refused
            // while FSR can't be built.
            if (value == Fsr || (value && !FsrBuildable)) return;
            if (value && !FsrKnown)
            {
                Main.Modal = new LicenceViewModel(Main, nvidia: false, linux: Linux, accepted: () =>
                {
                    // Stores the flag that FsrKnown reads on this platform.
                    if (Linux) s.FsrLinuxNotice = true; else s.FsrLicense = true;
                    s.Fsr = true;
                    Save();
                    RaiseUpscalers();
                }, declined: RaiseUpscalers);
                Raise();
                return;
            }
            // Switching off clears the stored choice, so it no longer comes back by itself.
            s.Fsr = value;
            Save();
            RaiseUpscalers();
        }
    }

    public bool DlssAccepted => s.Dlss;
    public string DlssLine => s.Dlss ? "" : s.DlssLicense ? Tr.T("Licence accepted earlier.") : Tr.T("Shows NVIDIA's licence first.");
    /// <summary>
    /// On Linux nothing is accepted for download, so this stays false even with Fsr on.
    /// </summary>
    public bool FsrAccepted => Fsr && Windows;
    /// <summary>
    /// Linux: can't build, needs the user's own library, or, with Fsr on, where to put it. Windows:
    /// blank when on, else whether the licence is still to be shown.
    /// </summary>
    public string FsrLine => Linux
        ? FsrBuildable
            ? Fsr ? Tr.T("Put amd_fidelityfx_upscaler_vk.so beside the game.") : Tr.T("Needs your own Vulkan FSR 4 library.")
            : Tr.T("This version can't build it on Linux yet.")
        : Fsr ? "" : s.FsrLicense ? Tr.T("Licence accepted earlier.") : Tr.T("Shows AMD's licence first.");

    private void RaiseUpscalers() =>
        RaiseAll(nameof(Dlss), nameof(Fsr), nameof(DlssAccepted), nameof(DlssLine), nameof(FsrAccepted), nameof(FsrLine), nameof(FsrBuildable), nameof(Estimate));

    public string InstallDir => ShownPath.Of(Job.InstallDir);
    public string InstallDirFull => Job.InstallDir;

    private async Task ChangeInstallAsync()
    {
        if (Main.Host is not { } host) return;
        var picked = await host.PickFolderAsync(Tr.F("Where to install {0}", Job.Shown), Path.GetDirectoryName(Job.InstallDir));
        if (picked is null) return;
        var chosen = Path.GetFullPath(picked);
        // The chosen folder is used as it is when it doesn't exist, is empty, or is already a game
        // folder; otherwise LauncherSettings.FolderFor derives a folder from it and the version,
        // with a test that is true for a path held by a registered build other than the one this
        // job replaces.
        var installDir = !Directory.Exists(chosen) || !Directory.EnumerateFileSystemEntries(chosen).Any() || GameFolder.IsGameFolder(chosen, Main.Platform)
            ? chosen : LauncherSettings.FolderFor(chosen, Job.Version, p => Job.Service.Registry.FindByFolder(p) is { } b && b.Id != Job.Replaces?.Id);
        Job.InstallDir = installDir;
        RaiseAll(nameof(InstallDir), nameof(InstallDirFull));
        // The new folder may be on another drive, so space is measured again.
        Measure();
    }

    public long? Free
    {
        get => free;
        set
        {
            free = value;
            // Raises every space-dependent property, and the StartCommand call refreshes whether
            // Start is enabled.
            RaiseAll(nameof(Free), nameof(Short), nameof(MeterText), nameof(MeterFraction), nameof(Estimate), nameof(SpaceWarning), nameof(ShowEstimate));
            StartCommand.Changed();
        }
    }
    public string Drive => Disk.DriveName(Job.InstallDir);

    private void Measure() => Free = Disk.FreeBytes(Job.InstallDir);

    public bool Short => Free is { } f && f < Needed;
    /// <summary>
    /// Share of the free space the build needs, capped at 1: 90 GiB free gives 45 / 90 = 0.5, 30
    /// GiB gives 1; unknown or zero free space gives 0.
    /// </summary>
    public double MeterFraction => Free is { } f && f > 0 ? Math.Min(1, (double)Needed / f) : 0;

    /// <summary>
    /// f &gt;&gt; 30 rounds down to whole GiB, so 47.9 GiB free shows as 47.
    /// </summary>
    public string MeterText => Free is { } f
        ? Short ? Tr.F("Needs {0} GB, only {1} GB free on {2}", 45, f >> 30, Drive)
                : Tr.F("Needs {0} GB, {1} GB free on {2}", 45, f >> 30, Drive)
        : Tr.F("Needs {0} GB", 45);

    public IReadOnlyList<LanguageChoice> LanguageChoices { get; }
    public LanguageChoice Language
    {
        // The stored code is normalized before matching; an unmatched code shows the first choice
        // without changing the setting.
        get => LanguageChoices.FirstOrDefault(l => l.Code == Languages.Normalize(s.Language)) ?? LanguageChoices[0];
        set
        {
            // A null choice leaves the setting unchanged.
            if (value is null) return;
            s.Language = value.Code;
            Save();
            Raise();
        }
    }

    public bool Prepare
    {
        get => s.PrepareShaders;
        set { s.PrepareShaders = value; Save(); RaiseAll(nameof(Prepare), nameof(PrepareDesc), nameof(Estimate)); }
    }
    public string PrepareDesc => s.PrepareShaders
        ? Tr.T("Adds about 8 min here, so the game starts smoothly.")
        : Tr.T("The game prepares them at its first start.");

    public bool ShortcutsOpenLauncher
    {
        // An unset value reads as off.
        get => s.ShortcutsOpenLauncher ?? false;
        set { s.ShortcutsOpenLauncher = value; Save(); RaiseAll(nameof(ShortcutsOpenLauncher), nameof(ShortcutsDesc)); }
    }
    public string ShortcutsDesc => ShortcutsOpenLauncher
        ? Tr.T("They show the launcher first: its Play button, and any update.")
        : Tr.T("They start the game straight away.");

    public bool AdvancedOpen
    {
        get => Job.AdvancedOpen;
        set { Job.AdvancedOpen = value; RaiseAll(nameof(AdvancedOpen), nameof(AdvancedDesc)); }
    }

    public IReadOnlyList<Choice> MemoryChoices { get; }
    public IReadOnlyList<Choice> WorkerChoices { get; }
    public Choice Memory
    {
        // A stored amount that is not in the list, such as 6 GB, shows Automatic while s.MemoryGb
        // keeps the 6.
        get => MemoryChoices.FirstOrDefault(c => c.Value == s.MemoryGb) ?? MemoryChoices[0];
        set
        {
            if (value is null) return;
            s.MemoryGb = value.Value;
            Save();
            RaiseAll(nameof(Memory), nameof(MemoryDesc), nameof(AdvancedDesc));
        }
    }
    public Choice Workers
    {
        get => WorkerChoices.FirstOrDefault(c => c.Value == s.BuildWorkers) ?? WorkerChoices[0];
        set
        {
            if (value is null) return;
            s.BuildWorkers = value.Value;
            Save();
            RaiseAll(nameof(Workers), nameof(WorkersDesc), nameof(AdvancedDesc));
        }
    }
    public string MemoryDesc => s.MemoryGb is not null
        ? Tr.T("The compilers may use this much, even if other programs need it.")
        : Tr.F("Whatever is free of {0} GB, leaving room for your other programs.", MemoryGb);
    public string WorkersDesc => s.BuildWorkers is not null
        ? Tr.T("Compilers running at once. Each needs about 2 GB.")
        : Tr.F("{0} of {1} at once, as the memory allows.", Threads, Threads);

    public string Work => ShownPath.Of(Job.Service.Work);
    public string WorkFull => Job.Service.Work;
    public string AdvancedDesc
    {
        // Closed, it sums up the three advanced settings in one line; open, it shows what they are
        // for.
        get => !AdvancedOpen
            ? Tr.F(
                "Memory {0}, {1}, build files on {2}",
                s.MemoryGb is { } mem ? Tr.F("{0} GB", mem) : Tr.F("automatic of {0} GB", MemoryGb),
                s.BuildWorkers is { } wk ? Tr.P(wk, "1 worker", "{0} workers") : Tr.F("{0} of {1} workers (automatic)", Threads, Threads),
                Disk.DriveName(WorkFull))
            : Tr.T("For a PC that slows down or runs out of memory while building.");
    }

    private async Task ChangeWorkAsync()
    {
        if (Main.Host is not { } host) return;
        var picked = await host.PickFolderAsync(Tr.T("Where the build files go"), WorkFull);
        if (picked is null) return;
        // Only the settings change here; Work and WorkFull are raised so the shown path is read
        // again from Job.Service.
        s.Work = Path.GetFullPath(picked);
        Save();
        RaiseAll(nameof(Work), nameof(WorkFull), nameof(AdvancedDesc));
    }

    public bool ShowEstimate => !Short;
    public string SpaceWarning => Tr.F("{0} is too full for the build. Change the game folder.", Drive);
    /// <summary>
    /// The forecast leaves out downloading and uses the same worker count the build uses.
    /// </summary>
    public string Estimate => Tr.F(s.PrepareShaders ? "{0} on this PC, shaders included" : "{0} on this PC",
        Durations.About(BuildForecast.Total(download: false, shaders: s.PrepareShaders, BuildThreads(s))));

    /// <summary>
    /// A positive stored count is capped at the thread count, so 32 on a 16-thread PC gives 16;
    /// null, zero or negative gives all threads.
    /// </summary>
    public static int BuildThreads(LauncherSettings settings) =>
        settings.BuildWorkers is { } w && w > 0 ? Math.Min(w, SystemInfo.Threads()) : SystemInfo.Threads();

    public string StartText => Job.StartText;
    public bool IsUpdate => Job.Kind == JobKind.Update;

    public Command BackCommand { get; }
    public Command StartCommand { get; }
    public Command ChangeInstallCommand { get; }
    public Command ChangeWorkCommand { get; }
    public Command AdvancedCommand { get; }

    private void Start()
    {
        // Checks Short again on top of the command's predicate, and needs a picked source and
        // tools.
        if (Short || Job.Picked is not { } pick || Job.Tools is not { } tools) return;
        // Only one kind of source is stored: the folders pair clears Nup, and a single path clears
        // both folders.
        if (pick is { Folders: true, Source: Folders { } folders })
        {
            s.Nup = null;
            s.Romfs = folders.Romfs;
            s.Exefs = folders.Exefs;
        }
        else
        {
            s.Nup = pick.Path;
            s.Exefs = s.Romfs = null;
        }
        Save();
        Main.Navigate(new BuildStepViewModel(Job, start: true));
    }
}
