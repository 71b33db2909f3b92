/*
 * The home screen's view model turns the launcher service's registry into build rows, derives the
 * panel for the default build, and exposes commands to build, play, update, check releases and
 * import saves. Refresh rebuilds every row from service state and raises every derived property,
 * so it runs after each change made through the service. Release checks go through CheckCommand,
 * and the launcher self-update goes through UpdateLauncherCommand; while either is busy,
 * BusyChanged turns off the commands that start builds. Ids of builds being deleted live here
 * rather than on the rows, so they survive each Refresh.
 */
using System.Collections.ObjectModel;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

public sealed class HomeViewModel : ViewModelBase
{
    /// <summary>
    /// Entry ids of builds being deleted; Refresh passes membership into each new row, because the
    /// rows themselves are recreated. Ordinal comparison means ids match only exactly.
    /// </summary>
    readonly HashSet<string> deleting = new(StringComparer.Ordinal);

    public HomeViewModel(MainViewModel main)
    {
        Main = main;

        CheckCommand = new BusyCommand(CheckAsync);
        // The self-update can run only while a launcher update is known; on failure the exception
        // message goes to Notice.
        UpdateLauncherCommand = new BusyCommand(UpdateLauncherAsync,
            () => HasLauncherUpdate,
            failed: e => Notice = Tr.F("The launcher could not update itself: {0}", e.Message));
        // Both busy commands feed BusyChanged, so command availability and the status lines follow
        // either one starting or finishing.
        CheckCommand.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BusyCommand.IsBusy)) BusyChanged(); };
        UpdateLauncherCommand.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BusyCommand.IsBusy)) BusyChanged(); };

        // Building needs a known newest version on the default channel and neither busy command
        // running.
        BuildCommand = new Command(() => StartBuild(Service.DefaultChannel), () => NewestDefault != null && CanStartBuild);
        ChannelCommand = new Command(() => Main.Modal = new ChannelPickerViewModel(Main, Service.DefaultChannel), () => CanStartBuild);
        DismissProblemCommand = new Command(() => Notice = null);
        // Play is allowed only when the default row's game is built and the row is not being
        // deleted.
        PlayDefaultCommand = new Command(() => { if (Default is { } b) Play(b); },
            () => Default is { IsBuilt: true, IsDeleting: false });
        UpdateDefaultCommand = new Command(() => { if (Default is { } b) UpdateBuild(b); },
            () => CanStartBuild && Default?.IsDeleting != true);

        SavesDefaultCommand = new Command(() => Main.ShowSaves());
        CancelLauncherUpdateCommand = new Command(() => UpdateLauncherCommand.Cancel());
        // Setting asked makes the next check run report "Everything is up to date" when nothing
        // new is found; the check task is not awaited.
        CheckForUpdatesCommand = new Command(() => { asked = true; _ = CheckReleasesAsync(); }, () => CanStartBuild);
        ImportHookshotCommand = new Command(() => Main.Modal = new HookshotImportViewModel(Main));
        NotNowHookshotCommand = new Command(() =>
        {
            Service.Settings.HookshotSavesAsked = true;
            // Saving is best effort: on an IO or access error the flag stays set in memory only,
            // and the offer is still hidden.
            try { Service.SaveSettings(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            HookshotOffer = null;
        });
        ImportNx2naviCommand = new Command(() =>
        {
            // The pick modal opens over a new saves page, which is navigated to first, with Pick
            // set to nx2navi.
            var saves = new SavesViewModel(Main);
            Main.Navigate(saves);
            Main.Modal = new SavePickViewModel(saves, SaveMode.Import) { Pick = "nx2navi" };
        });
        NotNowNx2naviCommand = new Command(() =>
        {
            Service.Settings.Nx2naviSavesAsked = true;
            try { Service.SaveSettings(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            Nx2naviOffer = null;
        });
    }

    public MainViewModel Main { get; }
    LauncherService Service => Main.Service;

    public ObservableCollection<BuildItemViewModel> Builds { get; } = [];

    public bool HasBuilds => Builds.Count > 0;
    public bool NoBuilds => Builds.Count == 0;
    /// <summary>
    /// Null when there are no rows or no row is flagged as default; the first flagged row wins.
    /// </summary>
    public BuildItemViewModel Default =>
        Builds.FirstOrDefault(b => b.IsDefault);

    /// <summary>Highest on the channel, built or not.</summary>
    public string NewestDefault => Service.NewestOf(Service.DefaultChannel);
    /// <summary>
    /// Empty text when no newest version is known.
    /// </summary>
    public string NewestDefaultText =>
        NewestDefault is { } v ? Versions.Shown(v) : "";
    public string DefaultChannel => Service.DefaultChannel;
    public bool DefaultIsRelease => DefaultChannel == "stable";
    public bool DefaultIsCandidate => DefaultChannel == "rc";
    public bool DefaultIsNightly => DefaultChannel == "nightly";

    public bool KnowsNewest => NewestDefault != null;
    /// <summary>
    /// With no newest version known, the check counts as failed once the service marks it checked
    /// and as running while one runs (with the check at start off, none may run).
    /// </summary>
    public bool CheckFailed => NewestDefault == null && Service.Checked;
    public bool Checking => NewestDefault == null && !Service.Checked && CheckCommand.IsBusy;

    /// <summary>
    /// Reasons are tried in order: Unreachable, then Problem, then the exception message kept by
    /// CheckAsync; with none of them the result is empty.
    /// </summary>
    public string CheckWhy =>
        Service.Releases.Unreachable ?? Service.Releases.Problem ?? checkProblem ?? "";
    public bool HasCheckWhy => CheckFailed && CheckWhy.Length > 0;

    /// <summary>Answered: the channel just has nothing.</summary>
    public bool ChannelEmpty => CheckFailed && listed && CheckWhy.Length == 0;

    /// <summary>
    /// If the list was fetched and no reason is known, the channel simply has no version; otherwise
    /// GitHub is blamed.
    /// </summary>
    public string CheckFailedText =>
        ChannelEmpty
            ? Tr.F("No version is out on the {0} channel yet.", ChannelPickerViewModel.NameOf(DefaultChannel))
            : Tr.T("GitHub did not answer, so the version to build is not known.");

    public string HeroVersion => Default?.Version ?? "";
    public string HeroChannel => Default?.Channel ?? "stable";
    public bool HeroIsRelease => HeroChannel == "stable";
    public bool HeroIsCandidate => HeroChannel == "rc";
    public bool HeroIsNightly => HeroChannel == "nightly";

    public string HeroNote
    {
        get
        {
            // Empty when there is no default build.
            if (Default is not { } b) return "";
            var entry = b.Entry;
            // Parts are joined, e.g. "Your default version. Built <day>, <language>, NVIDIA DLSS."
            var note = new List<string>
            {
                Tr.F("Built {0}", Durations.Day(entry.Updated.LocalDateTime, DateTime.Now)),
            };
            if (GameFolder.Language(entry.Folder) is { } language)
                note.Add(Tr.T(Languages.NameOf(language)));
            // A DLSS value recorded on the entry wins; only when it is null is the folder probed.
            // FSR is listed only when it is recorded as true.
            if (entry.Dlss ?? GameFolder.HasDlss(entry.Folder)) note.Add("NVIDIA DLSS");
            if (entry.Fsr == true) note.Add("AMD FSR 4");
            if (!b.IsBuilt) note.Add(Tr.T("not built: its game is missing"));
            return Tr.F("Your default version. {0}.", string.Join(Tr.T(", "), note));
        }
    }

    public string HeroSaves =>
        Default is { } b ? SaveText.Short(b.Saves, DateTime.Now) : "";
    public bool HeroHasUpdate => Default?.HasUpdate == true;
    public string HeroUpdate =>
        Default is { Update: { } u } d ? Tr.F("{0} is out on the {1} channel.", u, ChannelPickerViewModel.NameOf(d.Channel)) : "";

    public string Footer
    {
        get
        {
            int count = Builds.Count;
            // Only builds with a known size are summed. If the total is 0 (for example, no sizes
            // known yet), the shorter text without a size is used; three builds of 2 GB, 1 GB and
            // unknown give "3 versions use" the 3 GB total.
            long bytes = Builds.Where(b => b.Entry.Bytes.HasValue).Sum(b => b.Entry.Bytes!.Value);
            string buildsFolder = ShownPath.Of(Service.BuildsFolder);
            return bytes > 0
                ? Tr.P(count, "1 version uses {1} in {2}.", "{0} versions use {1} in {2}.", Durations.Size(bytes), buildsFolder)
                : Tr.P(count, "1 version in {1}.", "{0} versions in {1}.", buildsFolder);
        }
    }

    string? notice;
    /// <summary>
    /// Set when a check is asked for while one runs, so the running loop does one more pass.
    /// </summary>
    bool checkAgain;
    /// <summary>
    /// True when the user asked for the check; CheckAsync reads and clears it.
    /// </summary>
    bool asked;
    /// <summary>
    /// Whether the last check fetched a release list; ChannelEmpty relies on it.
    /// </summary>
    bool listed;
    /// <summary>
    /// Message of the exception thrown by the last check, if any.
    /// </summary>
    string? checkProblem;

    public string? Notice
    {
        get => notice;
        // Set returns true only on a real change, so HasNotice is raised only then.
        set { if (Set(ref notice, value)) Raise(nameof(HasNotice)); }
    }
    public bool HasNotice => notice != null;
    public bool ShowLeftPanel => HasBuilds;

    #region Opening

    public void Open(StartRequest start)
    {
        // Notices gather a registry read problem and the start request's problem, joined by
        // newlines.
        var notes = new List<string>();
        if (Service.Registry.Problem is { } broken)
            notes.Add(Tr.F("The list of builds could not be read (kept as builds.json.broken): {0}", broken));
        if (start.Problem != null) notes.Add(start.Problem);

        // Ensure runs before Refresh, so any change it makes to the registry is in the rows looked
        // up below.
        if (start.Folder != null && start.Kind == StartKind.Play)
            Service.Ensure(start.Folder);

        Notice = notes.Count > 0 ? string.Join("\n", notes) : null;
        OfferHookshot();
        OfferNx2navi();
        Refresh();

        // A launch opens on its folder's row; a play starts the game at once, its folder's or
        // else the default one.
        var named = start.Folder is { } f ? Builds.FirstOrDefault(b => BuildRegistry.SameFolder(b.Entry.Folder, f)) : Default;
        // Nothing opens when the start reported a problem, when no row matches, or for a Window
        // start; a Play start launches the game and any other kind selects the row.
        if (start.Problem == null && named != null && start.Kind != StartKind.Window)
        {
            if (start.Kind == StartKind.Play) Play(named); else Select(named);
        }
    }

    /// <summary>Rebuilds the rows from state. Keeps the selected one selected.</summary>
    public void Refresh()
    {
        // Selection is remembered by entry id because Clear discards the rows; if that entry is
        // gone, nothing is selected.
        string? selectedId = Builds.FirstOrDefault(b => b.IsSelected)?.Entry.Id;
        Builds.Clear();
        // Save slots are read once and shared by all rows.
        var saves = Service.SaveSlots();
        foreach (var entry in Service.Registry.Builds)
        {
            var row = new BuildItemViewModel(this, entry, Service.IsBuilt(entry), Service.UpdateFor(entry), saves, deleting.Contains(entry.Id));
            row.IsSelected = entry.Id == selectedId;
            // Only the first row added gets IsFirst.
            row.IsFirst = Builds.Count == 0;
            Builds.Add(row);
        }
        // Any of these may change after a rebuild, so all are raised together; a new derived
        // property needs adding here.
        RaiseAll(nameof(HasBuilds), nameof(NoBuilds), nameof(Default), nameof(ShowLeftPanel),
            nameof(HeroVersion), nameof(HeroChannel), nameof(HeroIsRelease), nameof(HeroIsCandidate), nameof(HeroIsNightly),
            nameof(HeroNote), nameof(HeroSaves), nameof(HeroHasUpdate), nameof(HeroUpdate), nameof(Footer),
            nameof(NewestDefault), nameof(NewestDefaultText), nameof(DefaultChannel),
            nameof(DefaultIsRelease), nameof(DefaultIsCandidate), nameof(DefaultIsNightly),
            nameof(KnowsNewest), nameof(CheckFailed), nameof(CheckWhy), nameof(HasCheckWhy), nameof(ChannelEmpty),
            nameof(CheckFailedText), nameof(Checking), nameof(ShowCheckLine),
            nameof(HasLauncherUpdate), nameof(LauncherUpdateText),
            nameof(LauncherUpdateHeading), nameof(LauncherUpdateButton));
        BuildCommand.Changed();
        PlayDefaultCommand.Changed();
        UpdateDefaultCommand.Changed();
        UpdateLauncherCommand.Changed();

        // The rows' meta text and the footer are raised again from the callback passed to
        // Service.Measure, so sizes it produces reach the view.
        Service.Measure(() =>
        {
            foreach (var row in Builds) row.RaiseMeta();
            Raise(nameof(Footer));
        });
    }

    #endregion

    #region Checking for releases

    public Command CheckForUpdatesCommand { get; }

    public BusyCommand CheckCommand { get; }

    public async Task CheckReleasesAsync()
    {
        // A call during a running check starts no second run; it sets checkAgain, and the running
        // loop repeats. Several calls while busy collapse into one extra pass.
        if (CheckCommand.IsBusy) { checkAgain = true; return; }
        do
        {
            checkAgain = false;
            await CheckCommand.RunAsync();
        }
        while (checkAgain);
    }

    public BusyCommand RetryCheckCommand => CheckCommand;

    async Task CheckAsync(BusyCommand busy, CancellationToken cancel)
    {
        busy.Report(Tr.T("Checking for updates…"));
        // asked is captured and cleared first, so a request made during this run applies only to
        // the pass it belongs to.
        bool wasAsked = asked;
        asked = false;
        // Clearing Checked, listed and the problem and then refreshing shows the Checking state
        // instead of an old failure.
        Service.Checked = false;
        listed = false;
        checkProblem = null;
        Refresh();
        bool any = false;
        try
        {
            any = listed = await Service.CheckReleasesAsync(default);
            // Status is empty on success; otherwise it gives the first known reason, in the same
            // order as CheckWhy.
            Status = any ? ""
                : Service.Releases.Unreachable is { } why ? Tr.F("Updates were not checked. {0}", why)
                : Service.Releases.Problem is { } warning ? Tr.F("Updates were not checked: {0}", warning)
                : Tr.T("Could not reach GitHub: updates were not checked.");
        }
        catch (Exception e)
        {
            // Marking the service checked makes CheckFailed true, with the exception message as
            // CheckWhy.
            Service.Checked = true;
            checkProblem = e.Message;
            Status = Tr.F("Could not check for updates: {0}", e.Message);
        }
        Refresh();
        // Shown only for a user-asked check that succeeded with no launcher or build update, e.g.
        // "Checked at 14:05" in invariant HH:mm.
        if (wasAsked && any && !HasLauncherUpdate
            && !Builds.Any(b => b.HasUpdate))
            Status = Tr.F("Everything is up to date, the launcher too. Checked at {0}.",
                DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
    }

    #endregion

    #region The selected build

    /// <summary>
    /// Toggles the row: choosing the open row closes it, and choosing another row leaves that one
    /// as the only selected row.
    /// </summary>
    public void Select(BuildItemViewModel b)
    {
        bool wasOpen = b.IsSelected;
        foreach (var j in Builds) j.IsSelected = false;

        b.IsSelected = !wasOpen;
    }

    public string? Status
    {
        get;
        // ShowStatus depends on Status, so it is raised on each change.
        set { if (Set(ref field, value)) Raise(nameof(ShowStatus)); }
    } = "";

    public void Play(BuildItemViewModel b)
    {
        try
        {
            // Service.Play may return a message, which is shown as Notice before the rows refresh;
            // the toast shows either way. Only the listed exception types are caught.
            if (Service.Play(b.Entry) is { } said) { Notice = said; Refresh(); }
            Main.ShowToast(Tr.F("Starting timeLink, {0}…", b.Version));
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            Notice = Tr.F("{0} could not start: {1}", b.Version, e.Message);
        }
    }

    public void SetDefault(BuildItemViewModel b)
    {
        Service.SetDefault(b.Entry);
        Refresh();
        Main.ShowToast(Tr.F("Play now starts {0}.", b.Version));
    }

    public void AskDelete(BuildItemViewModel b) => Main.Modal = new DeleteViewModel(Main, b);

    /// <summary>Greys a row out for the length of the delete.</summary>
    public void Deleting(BuildEntry b, bool on)
    {
        // Add and Remove return false when nothing changes, so a repeated on or off does not
        // refresh.
        if (on ? deleting.Add(b.Id) : deleting.Remove(b.Id))
            Refresh();
    }

    public void UpdateBuild(BuildItemViewModel b)
    {
        // Rows with no known update do nothing.
        if (b.Update is not { } version) return;
        Main.StartWizard(JobKind.Update, b.Channel, version, b.Entry, true);
    }

    public void StartBuild(string channel)
    {
        if (Service.NewestOf(channel) is not { } version) return;

        // If the registry already holds that version, the wizard updates that entry instead of
        // building a second copy; otherwise it builds with no entry.
        var existing = Service.Registry.Builds.FirstOrDefault(b => b.Version == version);
        Main.StartWizard(existing != null ? JobKind.Update : JobKind.Build, channel, version, existing, true);
    }

    #endregion

    #region Save offers

    public Command ImportHookshotCommand { get; }
    public Command NotNowHookshotCommand { get; }
    public Command ImportNx2naviCommand { get; }
    public Command NotNowNx2naviCommand { get; }

    public Command DismissProblemCommand { get; }

    public string? Nx2naviOffer
    {
        get;
        set { if (Set(ref field, value)) Raise(nameof(HasNx2naviOffer)); }
    }

    public bool HasNx2naviOffer => Nx2naviOffer != null;

    void OfferNx2navi()
    {
        // Cleared first, so an old offer does not remain when nothing is found or the search
        // throws.
        Nx2naviOffer = null;
        if (Service.Settings.Nx2naviSavesAsked) return;
        try
        {
            var set = Saves.Emulator(Service.SaveEnv).FirstOrDefault(s => s.Owner == "nx2navi" && s.Found);
            if (set == null) return;

            // Only profiles holding at least one save count. One profile gets its saves described;
            // several get a count of profiles.
            var profiles = set.Profiles.Select(p => Saves.Describe(p.Path)).Where(s => s.Count > 0).ToList();
            if (profiles.Count == 0) return;

            string where = ShownPath.Of(set.Folder);
            Nx2naviOffer = profiles.Count > 1
                ? Tr.P(profiles.Count,
                    "Found saves in 1 profile in {1}. Copy them into timeLink? The originals stay where they are.",
                    "Found saves in {0} profiles in {1}. Copy them into timeLink? The originals stay where they are.", where)
                : Tr.F("Found {0} in {1}. Copy them into timeLink? The originals stay where they are.", SaveText.Long(profiles[0], DateTime.Now), where);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SaveFailure) { }
    }

    public string? HookshotOffer
    {
        get;
        set { if (Set(ref field, value)) Raise(nameof(HasHookshotOffer)); }
    }

    public bool HasHookshotOffer => HookshotOffer != null;

    /// <summary>
    /// Offers the saves of a Hookshot already on the computer, until the offer is turned down.
    /// </summary>
    void OfferHookshot()
    {
        if (Service.Settings.HookshotSavesAsked) return;
        try
        {
            // Only valid Hookshot sets count, and the offer describes the first one.
            var found = HookshotSaves.Find(Service.SaveEnv).Where(s => s.Valid).ToList();
            if (found.Count == 0) return;

            HookshotOffer = Tr.F("Found {0} in Hookshot. Copy them into timeLink? Hookshot keeps its own.", SaveText.Long(found[0].Slots, DateTime.Now));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SaveFailure) { }
    }

    #endregion

    #region Update the launcher itself

    public BusyCommand UpdateLauncherCommand { get; }

    public Command CancelLauncherUpdateCommand { get; }
    public bool HasLauncherUpdate => Service.LauncherUpdate != null;

    /// <summary>Order of the new launcher's tag against our own.</summary>
    int LauncherUpdateOrder => Service.LauncherUpdate is { } l
        ? SelfUpdate.Compare(l.Version, Service.OwnTag)
        : 0;

    /// <summary>
    /// A newer launcher is an update; an equal or older one is offered as a switch to the launcher
    /// channel.
    /// </summary>
    public string LauncherUpdateHeading =>
        LauncherUpdateOrder > 0 ? Tr.T("A new launcher is out")
        : Tr.F("Another launcher on the {0} channel", ChannelPickerViewModel.NameOf(Service.LauncherChannel));

    public string LauncherUpdateButton =>
        LauncherUpdateOrder > 0 ? Tr.T("Update the launcher") : Tr.T("Switch to it");
    /// <summary>
    /// Three wordings: newer, older than yours, or available at the same order; empty with no
    /// update.
    /// </summary>
    public string LauncherUpdateText =>
        Service.LauncherUpdate is { } l
            ? LauncherUpdateOrder > 0
                ? Tr.F("timeLink Launcher {0} is out (you have {1}).", Versions.Shown(l.Version), Versions.Shown(Service.OwnTag))
                : LauncherUpdateOrder < 0
                    ? Tr.F("timeLink Launcher {0} is available on {1}. It is older than yours ({2}).", Versions.Shown(l.Version), ChannelPickerViewModel.NameOf(Service.LauncherChannel), Versions.Shown(Service.OwnTag))
                    : Tr.F("timeLink Launcher {0} is available on {1} (you have {2}).", Versions.Shown(l.Version), ChannelPickerViewModel.NameOf(Service.LauncherChannel), Versions.Shown(Service.OwnTag))
            : "";

    async Task UpdateLauncherAsync(BusyCommand busy, CancellationToken cancel)
    {
        // Progress starts at 0 before any download callback arrives.
        busy.Report(Tr.T("Downloading the new launcher…"), 0, true);
        // The service runs on the thread pool, and progress callbacks are posted to the UI thread
        // because the reports change bound properties. Progress p runs to 1: p = 0.42 shows "42%",
        // and p >= 1 switches to checking the download. Steps are reported with no fraction.
        await Task.Run(() => Service.UpdateLauncherAsync(p =>
                Ui.Post(() => busy.Report(
                    p >= 1 ? Tr.T("Checking the download…")
                           : Tr.F("Downloading the new launcher… {0}%", (int)Math.Round(p * 100)),
                    p, p < 1)), cancel,
                step => Ui.Post(() => busy.Report(step, null, false))),
            CancellationToken.None);
        // The host closes only after the update returns; if it throws, the failed handler shows a
        // Notice instead.
        Main.Host?.Close();
    }

    #endregion

    #region Commands

    public Command BuildCommand { get; }
    public Command ChannelCommand { get; }
    public Command PlayDefaultCommand { get; }
    public Command UpdateDefaultCommand { get; }
    public Command SavesDefaultCommand { get; }

    /// <summary>
    /// A check is running while the no-version Checking state does not apply, for example when a
    /// newest version is already known.
    /// </summary>
    public bool ShowCheckLine => CheckCommand.IsBusy && !Checking;
    /// <summary>
    /// Status stays hidden while a check runs.
    /// </summary>
    public bool ShowStatus => !CheckCommand.IsBusy && !string.IsNullOrEmpty(Status);

    /// <summary>
    /// Building, switching channel and checking wait for both busy commands to finish.
    /// </summary>
    public bool CanStartBuild => !CheckCommand.IsBusy && !UpdateLauncherCommand.IsBusy;

    void BusyChanged()
    {
        BuildCommand.Changed();
        CheckForUpdatesCommand.Changed();
        ChannelCommand.Changed();
        UpdateDefaultCommand.Changed();
        // Row commands depend on the same busy state, so each row re-evaluates them too.
        foreach (var row in Builds) row.RaiseCommands();
        RaiseAll(nameof(CanStartBuild), nameof(ShowCheckLine), nameof(ShowStatus));
    }

    #endregion
}
