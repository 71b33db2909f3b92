/*
 * Drives the shared-saves page and its import and export flow. SavesViewModel builds a display
 * list with the shared timeLink save and one row per emulator save set, plus the slot list, and
 * opens SavePickViewModel as a modal for import or export. The picker offers one option per
 * emulator and a free folder choice. It tracks the chosen emulator and, when that emulator has
 * several profiles, the chosen profile, and only enables Go once the choice is complete. Go fills
 * a SaveOp and navigates to the confirm screen, and MainViewModel.Modal both shows and closes the
 * picker.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TimeLinkLauncher.Core;
using TimeLinkLauncher.Views;

namespace TimeLinkLauncher.ViewModels;

public sealed class SavesViewModel : ViewModelBase
{
    public SavesViewModel(MainViewModel main)
    {
        Main = main;
        ImportCommand = new Command(() => Main.Modal = new SavePickViewModel(this, SaveMode.Import));
        // Export is only enabled while there is at least one slot; because Slots changes only in
        // Reload, Reload must call ExportCommand.Changed for this check to be re-evaluated.
        ExportCommand = new Command(() => Main.Modal = new SavePickViewModel(this, SaveMode.Export),
            () => Slots.Count > 0);
        HookshotCommand = new Command(() => Main.Modal = new HookshotImportViewModel(Main));
        DoneCommand = new Command(Main.ShowHome);
        // This runs last because Reload calls ExportCommand.Changed, so every command has to exist
        // before it runs.
        Reload();
    }

    public MainViewModel Main { get; }
    public Command HookshotCommand { get; }
    public IReadOnlyList<SaveRowViewModel> Rows { get; private set; } = [];
    public IReadOnlyList<SlotViewModel> Slots { get; private set; } = [];
    public IReadOnlyList<SaveSet> Emulators { get; private set; } = [];
    private LauncherService Service => Main.Service;
    public SaveEnvironment Env => Service.SaveEnv;
    public bool HasSlots => Slots.Count > 0;
    public bool NoSlots => Slots.Count == 0;
    public string Sub => Tr.T("All your timeLink versions share these saves.");
    public string EmptyHint => Tr.T("Import saves from an emulator or Hookshot. They will be available to every timeLink version.");
    public string SlotCount => Tr.P(Slots.Count, "1 save slot", "{0} save slots");

    /// <summary>
    /// The list is rebuilt on every read from the current Rows. It keeps rows that pass IsRow, that
    /// are not the shared IsThis row, and that are not Dim, which is how emulators missing from
    /// this PC are marked.
    /// </summary>
    public IReadOnlyList<SaveRowViewModel> OtherSaves =>
        Rows.Where(r => r.IsRow && !r.IsThis && !r.Dim).ToList();
    public bool HasOtherSaves => OtherSaves.Count > 0;
    public string OtherSavesLabel => Tr.F("Other save locations ({0})", OtherSaves.Count);
    public string ExportHint => HasSlots
        ? Tr.T("Send to an emulator or a folder")
        : Tr.T("Play or import saves to enable export");
    public Command ImportCommand { get; }
    public Command ExportCommand { get; }
    public Command DoneCommand { get; }

    /// <summary>
    /// Rebuilds the page from disk. The order is a header, the shared row, a second header, then
    /// one row per emulator; the slot list is rebuilt after that.
    /// </summary>
    public void Reload()
    {
        var now = DateTime.Now;
        var rows = new List<SaveRowViewModel> { new() { IsGroup = true, Name = "timeLink", First = true } };
        var shared = Saves.Shared(Env);
        var slots = Service.SaveSlots();
        // When no shared profile is found, Where falls back to the save folder under
        // Env.TimeLinkUser, so the row still shows where saves will go.
        rows.Add(new SaveRowViewModel
        {
            Name = Tr.T("Every build"), Shared = true, IsThis = true,
            Where = SaveViews.Short(shared.Found ? shared.Profiles[0].Path : Path.Combine(Env.TimeLinkUser, "save")),
            Summary = SaveText.Long(slots, now),
        });
        rows.Add(new SaveRowViewModel { IsGroup = true, Name = Tr.T("Emulators and ports") });
        Emulators = Saves.Emulator(Env);
        // A found emulator shows a profile count only when it has more than one profile, and its
        // summary always describes Profiles[0]. Waiting is true if any profile has a pending
        // commit.
        foreach (var e in Emulators)
            rows.Add(e.Found
                ? new SaveRowViewModel
                {
                    Name = e.Display.Replace(" / ", ", "), Where = SaveViews.Short(e.Folder ?? ""),
                    Profiles = e.Profiles.Count > 1 ? Tr.P(e.Profiles.Count, "1 profile", "{0} profiles") : null,
                    Waiting = e.Profiles.Any(p => Saves.PendingCommit(p.Path) != null),
                    Summary = SaveText.Long(SaveViews.Describe(e.Profiles[0]), now),
                }
                : new SaveRowViewModel { Name = e.Display.Replace(" / ", ", "), Where = Tr.T("Not found on this PC"), Dim = true });
        // Marks each row that directly follows a header. For example, with [header, shared,
        // header, emuA], the shared row and emuA get true and both headers get false. The loop
        // starts at 1 because the first row has nothing before it.
        for (int i = 1; i < rows.Count; i++) rows[i].AfterGroup = rows[i - 1].IsGroup;
        Rows = rows;
        Slots = SaveViews.Slots(slots);
        // The derived properties do not raise their own change events, so each one that reads Rows
        // or Slots is listed here.
        RaiseAll(nameof(Rows), nameof(Slots), nameof(HasSlots), nameof(NoSlots), nameof(SlotCount),
            nameof(OtherSaves), nameof(HasOtherSaves), nameof(OtherSavesLabel), nameof(ExportHint));
        ExportCommand.Changed();
    }
}

public sealed record SaveSide(string Name, string Where, IReadOnlyList<SaveSlot> Slots, string? Path = null, bool Emulator = false);

/// <summary>One save move: where it writes, and what the confirm screen shows about it.</summary>
public sealed class SaveOp
{
    public SaveMode Mode { get; init; }
    public SaveSet? Set { get; set; }
    public string? Folder { get; set; }
    public string? Profile { get; set; }
    public bool KeepSettings { get; set; }
    public string Verb => Mode == SaveMode.Export ? Tr.T("Export") : Tr.T("Import");
    /// <summary>
    /// With no emulator set, the move goes through the plain-folder program; otherwise the program
    /// is looked up by the set's Owner.
    /// </summary>
    public SaveProgram Program => Set is null ? Saves.Folder : Saves.Named(Set.Owner);
    public string OtherName => Set is null ? Tr.T("the folder") : Set.Display.Replace(" / ", ", ");
}

public sealed class SavePickViewModel : ViewModelBase
{
    /// <summary>
    /// Holds the Owner key of the chosen emulator, or "folder" for the free folder option.
    /// </summary>
    private string? pick;
    /// <summary>
    /// Holds the chosen profile Id. It stays null until a profile is chosen when the set has
    /// several profiles.
    /// </summary>
    private string? profile;
    private IReadOnlyList<ProfileOption> profiles = [];

    public SavePickViewModel(SavesViewModel page, SaveMode mode)
    {
        Page = page;
        Mode = mode;
        var now = DateTime.Now;
        var main = page.Main;
        // Each emulator becomes one option keyed by its Owner, with a profile count or a summary
        // on the right, and the always-enabled "folder" option is added last.
        Options = page.Emulators.Select(e => new Option(this, e.Owner, e.Display.Replace(" / ", ", "),
            e.Found ? "" : Tr.T("Not found on this PC"),
            e.Found ? e.Profiles.Count > 1 ? Tr.P(e.Profiles.Count, "1 profile", "{0} profiles") : SaveText.Long(SaveViews.Describe(e.Profiles[0]), now) : "",
            e.Found, null, e.Profiles.Any(p => Saves.PendingCommit(p.Path) != null)))
            .Append(new Option(this, "folder", Tr.T("Another folder…"),
                mode == SaveMode.Import ? Tr.T("A folder holding account.sav and slot folders, or one above it") : Tr.T("A portable emulator's user folder, or any folder"),
                "", true))
            .ToList();
        // GoCommand has to exist before Pick is assigned on the next line, because the Pick setter
        // calls GoCommand.Changed.
        GoCommand = new Command(() => GoAsync(), () => CanGo);
        // This selects the first enabled option. The folder option is always enabled, so Pick
        // starts non-null.
        Pick = Options.FirstOrDefault(o => o.Enabled)?.Key;
        CancelCommand = new Command(() => main.Modal = null);
    }

    public SavesViewModel Page { get; }
    public SaveMode Mode { get; }
    public IReadOnlyList<Option> Options { get; }
    public Command GoCommand { get; }
    public Command CancelCommand { get; }
    public string Title => Mode == SaveMode.Export ? Tr.T("Export to which emulator?") : Tr.T("Import from which emulator?");
    public string Sub => Mode == SaveMode.Export
        ? Tr.T("The saves every build uses replace the ones there, after a backup.")
        : Tr.T("Its saves replace the ones every build uses, after a backup.");
    /// <summary>
    /// This is null when the folder option is picked, because no emulator has that key.
    /// </summary>
    private SaveSet? PickedSet => Page.Emulators.FirstOrDefault(e => e.Owner == pick);

    public string? Pick
    {
        get => pick;
        set
        {
            // Set returns false when the value is unchanged; in that case the profile choice is
            // left as it is and nothing is raised.
            if (!Set(ref pick, value)) return;
            foreach (var o in Options) o.Changed();
            var set = PickedSet;
            Profiles = set?.Profiles is { Count: > 1 } profilesOf
                ? profilesOf.Select(p => new ProfileOption(this, p, SaveText.Long(Saves.Describe(p.Path), DateTime.Now))).ToList()
                : [];
            // A single profile is chosen automatically. With several profiles the choice is
            // cleared, so CanGo stays false until the user picks one.
            profile = set?.Profiles is { Count: 1 } one ? one[0].Id : null;
            RaiseAll(nameof(Profile), nameof(CanGo));
            GoCommand.Changed();
        }
    }

    public IReadOnlyList<ProfileOption> Profiles
    {
        get => profiles;
        private set
        {
            profiles = value;
            RaiseAll(nameof(Profiles), nameof(HasProfiles), nameof(ProfileHint));
        }
    }

    public bool HasProfiles => profiles.Count > 0;
    /// <summary>
    /// {0} is the profile count and {1} is the emulator name; for example, 3 profiles gives "… has
    /// saves in 3 profiles …".
    /// </summary>
    public string ProfileHint => PickedSet is { } set
        ? Tr.P(set.Profiles.Count, "{1} has saves in 1 profile. Pick the one you play on.",
            "{1} has saves in {0} profiles. Pick the one you play on.", set.Display.Replace(" / ", ", "))
        : "";

    public string? Profile
    {
        get => profile;
        set
        {
            if (!Set(ref profile, value)) return;
            foreach (var o in profiles) o.Changed();
            Raise(nameof(CanGo));
            GoCommand.Changed();
        }
    }

    /// <summary>
    /// The folder option and single-profile sets pass as soon as something is picked. An emulator
    /// with 3 profiles and no chosen profile yields false.
    /// </summary>
    public bool CanGo => pick is not null && (PickedSet is not { Profiles.Count: > 1 } || profile is not null);

    private async Task GoAsync()
    {
        var main = Page.Main;
        var op = new SaveOp { Mode = Mode };
        if (pick == "folder")
        {
            // If there is no host or the folder dialog is cancelled, the method returns early, the
            // modal stays open and nothing is navigated.
            if (main.Host is not { } host) return;
            string? folder = await host.PickFolderAsync(Mode == SaveMode.Import ? Tr.T("The folder with the saves") : Tr.T("The folder to export to"));
            if (folder is null) return;
            op.Folder = folder;
        }
        else
        {
            op.Set = PickedSet;
            op.Folder = PickedSet?.Folder;
            op.Profile = profile;
        }
        // The modal is closed before the confirm page is shown, so it does not stay over that
        // page.
        main.Modal = null;
        main.Navigate(new SavesConfirmViewModel(Page, op));
    }

    public sealed class Option(SavePickViewModel owner, string key, string name, string about, string right,
        bool enabled, string? channel = null, bool waiting = false) : ViewModelBase
    {
        public string? Channel { get; } = channel;
        public bool HasChannel => Channel != null;
        public bool IsRelease => Channel == "stable";
        public bool IsCandidate => Channel == "rc";
        public bool IsNightly => Channel == "nightly";
        public bool Waiting { get; } = waiting;
        public string Key => key;
        public string Name => name;
        public string About => about;
        public bool HasAbout => about.Length > 0;
        public string Right => right;
        public bool Enabled => enabled;
        public bool Dim => !enabled;
        /// <summary>
        /// Only a true value changes the pick, so unchecking a radio item cannot leave the picker
        /// with nothing selected.
        /// </summary>
        public bool IsPicked { get => owner.Pick == key; set { if (value) owner.Pick = key; } }
        public void Changed() => Raise(nameof(IsPicked));
    }

    public sealed class ProfileOption(SavePickViewModel owner, SaveProfile p, string summary) : ViewModelBase
    {
        public string Id => p.Id;
        /// <summary>
        /// Ids longer than 16 characters are shortened to their first 8 and last 4 characters; for
        /// example, a 20-character id becomes 13 characters including the ellipsis.
        /// </summary>
        public string Name => Tr.F("Profile {0}", p.Id.Length > 16 ? p.Id[..8] + "…" + p.Id[^4..] : p.Id);
        public string Summary => summary;
        public bool IsPicked { get => owner.Profile == p.Id; set { if (value) owner.Profile = p.Id; } }
        public void Changed() => Raise(nameof(IsPicked));
    }
}
