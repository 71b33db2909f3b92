using System;
using System.Collections.Generic;
using System.Linq;
using TimeLinkLauncher.Core;
using System.ComponentModel;
using TimeLinkLauncher;

namespace TimeLinkLauncher.ViewModels;

/// <summary>
/// A log level with the name the settings form shows for it.
/// </summary>
public sealed record LogLevelChoice(LogLevel Level, string Name)
{
    public static IReadOnlyList<LogLevelChoice> All { get; } =
        LogLevels.All.Select(l => new LogLevelChoice(l, LogLevels.Name(l))).ToList();

    /// <summary>
    /// First throws when a level is missing from LogLevels.All, so every level needs an entry
    /// there.
    /// </summary>
    public static LogLevelChoice Of(LogLevel level) => All.First(c => c.Level == level);
    public override string ToString() => Name;
}

/// <summary>
/// One row in the build list: the version, the update line, the build facts, and the per-row
/// actions shown while the row is selected.
/// </summary>
public sealed class BuildItemViewModel : ViewModelBase
{
    private readonly HomeViewModel home;

    public bool IsDeleting { get; }

    public BuildItemViewModel(HomeViewModel home, BuildEntry entry, bool built, string? update,
        IReadOnlyList<SaveSlot> saves, bool deleting = false)
    {
        this.home = home;
        Entry = entry;
        IsBuilt = built;
        Update = update;
        Saves = saves;
        IsDeleting = deleting;

        SelectCommand = new Command(() => home.Select(this));
        // Play also needs the build to be made; the other row actions only wait for a delete to
        // finish.
        PlayCommand = new Command(() => home.Play(this), () => IsBuilt && !IsDeleting);
        SetDefaultCommand = new Command(() => home.SetDefault(this), () => !IsDeleting);
        DeleteCommand = new Command(() => home.AskDelete(this), () => !IsDeleting);
        // Update also depends on home.CanStartBuild, which this row cannot watch, so RaiseCommands
        // has to be called when that changes.
        UpdateCommand = new Command(() => home.UpdateBuild(this), () => !IsDeleting && home.CanStartBuild);
        SavesCommand = new Command(() => home.Main.ShowSaves(), () => !IsDeleting);
        // Opening the folder stays allowed even while the build is deleting.
        FolderCommand = new Command(() => home.Main.Host?.Open(Entry.Folder));
    }

    public BuildEntry Entry { get; }
    public IReadOnlyList<SaveSlot> Saves { get; }

    /// <summary>Without a version the registry name is all there is.</summary>
    public string Version => Entry.Version == null ? Entry.Name : Versions.Shown(Entry.Version);

    /// <summary>"stable" / "rc" / "nightly". One definition: UpdatePolicy.ChannelOf.</summary>
    public string Channel => UpdatePolicy.ChannelOf(Entry.Channel, Entry.Version);

    /// <summary>
    /// These compare against the exact strings ChannelOf returns; a new channel name matches none
    /// of them.
    /// </summary>
    public bool IsRelease => Channel == "stable";
    public bool IsCandidate => Channel == "rc";
    public bool IsNightly => Channel == "nightly";

    public bool IsDefault => Entry.Default;

    public bool IsBuilt { get; }

    public string? Update { get; }
    public bool HasUpdate => Update != null;
    public string UpdateLine => Update == null ? "" : Tr.F("{0} is out", Versions.Shown(Update));

    /// <summary>"Built 3 days ago, 1.4 GB" / "Built 3 days ago, not built, 1.4 GB". Every part
    /// runs through Tr, and so does the seam that joins them.</summary>
    public string Meta
    {
        get
        {
            var parts = new List<string>
            {
                Tr.F("Built {0}", Durations.Day(Entry.Updated.LocalDateTime, DateTime.Now)),
            };
            // Built is only false for a row whose files are gone, so "not built" sits between the
            // date and the size.
            if (!IsBuilt) parts.Add(Tr.T("not built"));
            if (Entry.Bytes is { } bytes) parts.Add(Durations.Size(bytes));
            // The joining text is translated as well, since some languages use a different
            // separator.
            return string.Join(Tr.T(", "), parts);
        }
    }

    private bool selected;
    public bool IsSelected
    {
        get => selected;
        // The action and note flags all hang on the selection, so they are raised together with
        // it.
        set { if (Set(ref selected, value)) RaiseAll(nameof(ShowActions), nameof(ShowOtherActions), nameof(ShowDefaultNote)); }
    }

    public bool ShowActions => selected;

    /// <summary>
    /// A row that is already the default has no set-default action, so it shows the note instead.
    /// </summary>
    public bool ShowOtherActions => selected && !IsDefault;
    public bool ShowDefaultNote => selected && IsDefault;

    public bool ShowRing => !IsDefault;

    /// <summary>
    /// The update line replaces the meta line, and while deleting neither shows, only DeletingText.
    /// </summary>
    public bool ShowMeta => !HasUpdate && !IsDeleting;
    public bool ShowUpdateLine => HasUpdate && !IsDeleting;

    public string DeletingText => Tr.F("Deleting {0}…", Version);

    /// <summary>The rule between rows in the same card is drawn above every row but the first.</summary>
    public bool IsFirst { get; set; }
    public Avalonia.Thickness Separator => IsFirst
        ? default : new Avalonia.Thickness(0, 1, 0, 0);

    /// <summary>The meta line says how long ago the build was made; raised again so it keeps up with the clock.</summary>
    public void RaiseMeta() => Raise(nameof(Meta));

    /// <summary>CanExecute does not update by itself; called when whether a build can start may have changed.</summary>
    public void RaiseCommands() => UpdateCommand.Changed();

    public Command SelectCommand { get; }
    public Command PlayCommand { get; }
    public Command SetDefaultCommand { get; }
    public Command DeleteCommand { get; }
    public Command UpdateCommand { get; }
    public Command SavesCommand { get; }
    public Command FolderCommand { get; }
}


public sealed class StepItem : ViewModelBase
{
    public StepItem(int number, string title) { Number = number; this.title = title; }

    public int Number { get; }
    private readonly string title;
    public string Title => Tr.T(title);

    private bool done;
    /// <summary>
    /// IsTodo depends on both flags, so it is raised whenever either one changes.
    /// </summary>
    public bool IsDone { get => done; set { if (Set(ref done, value)) Raise(nameof(IsTodo)); } }

    private bool now;
    public bool IsNow { get => now; set { if (Set(ref now, value)) Raise(nameof(IsTodo)); } }

    public bool IsTodo => !done && !now;
}

public sealed class MainViewModel : ViewModelBase
{
    // The three wizard steps of the phase strip. Names only, because they are translated at
    // display time like every other label.
    public IReadOnlyList<StepItem> Steps { get; } =
    [
        new StepItem(1, Tr.N("Game files")),
        new StepItem(2, Tr.N("Settings")),
        new StepItem(3, Tr.N("Build")),
    ];

    public MainViewModel(LauncherService service, StartRequest start)
    {
        Service = service;
        Home = new HomeViewModel(this);
        page = Home;
        // Crash news is offered only when the launcher starts for a play, and before that play
        // starts the game, which would be running and would write its log anew.
        if (start.Kind == StartKind.Play) OfferCrash();
        Home.Open(start);

        MinimizeCommand = new Command(() => Host?.Minimize());
        CloseCommand = new Command(() => Host?.Close());
        SettingsCommand = new Command(ShowSettings);
    }

    // How far back a crash log still counts as news.
    private static readonly TimeSpan CrashNews = TimeSpan.FromDays(7);

    private void OfferCrash()
    {
        var settings = Service.Settings;
        var now = DateTime.UtcNow.Ticks;
        // The first launch only starts the clock; older crash logs are not offered.
        if (!settings.CrashChecksSince.HasValue)
        {
            // The clock starts from now, so the first launch never reports crashes that happened
            // before it.
            settings.CrashChecksSince = now;
            SaveSettingsQuietly();
            return;
        }
        // While the game is still running it has not crashed.
        try
        {
            // Saves counts a crash only when the game is not running; if the process list cannot
            // be read, the check is skipped.
            if (Saves.Running(Service.Platform).Contains(Saves.timeLink.Display)) return;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or UnauthorizedAccessException)
        {
            return;
        }
        // The window is whichever is later: the start of the checks or seven days ago. For
        // example, checks began ten days ago, so only the last seven days count.
        var since = Math.Max(settings.CrashChecksSince.Value, now - CrashNews.Ticks);
        // A GPU is passed only when there is exactly one, since with several it is not known which
        // one ran the game.
        var gpu = Service.Gpus.Count == 1 ? Service.Gpus[0] : null;
        foreach (var build in Service.Registry.Builds)
        {
            // The stored time of the last seen log per folder keeps the same crash from being
            // offered twice.
            var found = CrashCheck.Find(build.Folder, settings.SeenCrashLogs.GetValueOrDefault(build.Folder), since, gpu);
            if (found is null) continue;
            // Only the first build with a new crash is shown; the rest wait for a later launch.
            settings.SeenCrashLogs[build.Folder] = found.WriteTicks;
            SaveSettingsQuietly();
            // Set through the field, not Page, because it runs in the constructor before anything
            // is bound.
            page = new ProblemPageViewModel(this, found.Problem, ShowHome, true);
            return;
        }
    }

    private void SaveSettingsQuietly()
    {
        try { Service.SaveSettings(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public LauncherService Service { get; }
    public HomeViewModel Home { get; }

    // Set by the view once the window is open, so the chrome buttons can act on it.
    public IWindowHost? Host { get; set; }

    public Platform Platform => Service.Platform;
    public bool Linux => Service.Platform == Platform.Linux;

    public Command MinimizeCommand { get; }
    public Command CloseCommand { get; }
    public Command SettingsCommand { get; }

    private object page;
    public object Page
    {
        get => page;
        private set
        {
            if (!Set(ref page, value)) return;
            RefreshSteps();
            RaiseAll(nameof(IsHome), nameof(InWizard));
        }
    }

    /// <summary>The phase strip — which dot is filled, which is current, from the page that is showing.</summary>
    public void RefreshSteps()
    {
        var wizard = page as IWizardPage;
        // A finished third step counts as done rather than current.
        foreach (var s in Steps)
        {
            // Earlier steps are done; step 3 is also done once the wizard reports it finished.
            // Outside the wizard no step is filled.
            s.IsDone = wizard is not null && (s.Number < wizard.Step || (s.Number == 3 && wizard.Finished));
            s.IsNow = wizard is not null && s.Number == wizard.Step && !(s.Number == 3 && wizard.Finished);
        }
    }

    public bool IsHome => page is HomeViewModel;
    public bool InWizard => page is IWizardPage;

    private object? modal;
    public object? Modal { get => modal; set { if (Set(ref modal, value)) Raise(nameof(HasModal)); } }
    public bool HasModal => modal is not null;

    private string? toast;
    public string? Toast { get => toast; private set { if (Set(ref toast, value)) Raise(nameof(HasToast)); } }
    public bool HasToast => toast is not null;

    // A newer toast cancels the older dismissal.
    private int toastId;
    public void ShowToast(string text)
    {
        // Each toast takes a new id, and the delayed clear acts only if its id is still the
        // latest. For example, a second toast shown one second after the first stays the full 2.8
        // seconds.
        var id = ++toastId;
        Toast = text;
        // The clear is posted back to the UI thread because the continuation runs on the thread
        // pool.
        _ = Task.Delay(2800).ContinueWith(_ => Ui.Post(() => { if (toastId == id) Toast = null; }), TaskScheduler.Default);
    }

    private bool dropping;
    public bool Dropping { get => dropping; set => Set(ref dropping, value); }

    public bool AcceptsDrop => page is FilesStepViewModel;

    public void Drop(IReadOnlyList<string> paths)
    {
        Dropping = false;
        if (page is FilesStepViewModel files) files.Dropped(paths);
    }

    /// <summary>
    /// Every navigation closes any open modal.
    /// </summary>
    public void Navigate(object to) { Modal = null; Page = to; }
    /// <summary>
    /// Home is refreshed before it is shown, so it reflects changes made on other pages.
    /// </summary>
    public void ShowHome() { Home.Refresh(); Navigate(Home); }
    public void ShowSettings() => Navigate(new SettingsViewModel(this));
    public void ShowSaves() => Navigate(new SavesViewModel(this));

    /// <summary>
    /// The wizard entered for a job on a channel and version, and for an update the build it replaces.
    /// </summary>
    public FilesStepViewModel StartWizard(JobKind kind, string channel, string version, BuildEntry? replaces = null, bool tools = true)
    {
        var files = new FilesStepViewModel(new BuildJob(this, kind, channel, version, replaces), tools);
        Navigate(files);
        return files;
    }
}
