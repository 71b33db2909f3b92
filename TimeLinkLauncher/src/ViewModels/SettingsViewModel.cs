/*
 * Backs the settings page: each property reads from the service and writes to the shared settings
 * object, saves at once, and raises its own change so the page redraws. Saving failures become
 * toasts instead of exceptions. The work-folder size is measured on a background thread and posted
 * back, and the free-space command is enabled only from that measurement. The Linux menu entry,
 * the launcher's own update channel and the interface language are handled here too, each
 * re-raising the properties whose text depends on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The service's settings object itself; every setter changes it in place and then calls Save.
    /// </summary>
    LauncherSettings s;
    /// <summary>
    /// Null until the first measurement posts back; zero when the folder holds nothing.
    /// </summary>
    long? workBytes;
    /// <summary>
    /// True from the start of MeasureWork until its result is posted; it keeps the free-space
    /// command disabled and the note saying it is measuring.
    /// </summary>
    bool measuring;

    public SettingsViewModel(MainViewModel main)
    {
        Main = main;
        s = main.Service.Settings;
        // Each option captures the newest version the service knows at construction; it is not
        // refreshed later.
        Channels = [.. ChannelPickerViewModel.All.Select(c =>
            new ChannelOption(this, c.Id, c.Name, c.About, main.Service.NewestOf(c.Id)))];
        LauncherChannels = [.. ChannelPickerViewModel.All.Select(c =>
            new LauncherChannelOption(this, c.Id, c.Name))];
        DoneCommand = new(Done);
        ChangeBuildsCommand = new(() => { _ = ChangeBuildsAsync(); });
        ChangeWorkCommand = new(() => { _ = ChangeWorkAsync(); });
        // A null work folder means the service's default, so the shown path changes and the new
        // folder has to be measured again.
        DefaultWorkCommand = new(() => {
            s.Work = null;
            Save();
            RaiseAll([nameof(Work)]);
            MeasureWork();
        });
        // Enabled only once a measurement found more than zero bytes and none is running; a
        // failure to delete is shown as a toast.
        FreeSpaceCommand = new(FreeSpaceAsync, () => workBytes is > 0 && !measuring,
            e => Main.ShowToast(Tr.F("The build files could not all be deleted: {0}", e.Message)));
        ReleaseNotesCommand = new(() => Main.Host?.Open("https://api.github.com/example-user/timeLink/releases"));
        AddToMenuCommand = new(AddToMenu, () => Program.Layout.File != null);
        RemoveFromMenuCommand = new(RemoveFromMenu);
        // The first choice has a null code and stands for the system language; the getter falls
        // back to it when the saved code matches no choice.
        Languages = [.. new[] { new UiLanguageChoice(null, Tr.T("System language")) }
            .Concat(Tr.All.Select(l => new UiLanguageChoice(l.Code, l.Native)))];
        MeasureWork();
    }

    public IReadOnlyList<UiLanguageChoice> Languages { get; }

    public UiLanguageChoice Language
    {
        get => Languages.FirstOrDefault(l => l.Code == s.UiLanguage) ?? Languages[0];
        set
        {
            // A null from the control or the language already in use does nothing, so nothing is
            // saved twice.
            if (value == null || value.Code == s.UiLanguage) return;
            s.UiLanguage = value.Code;
            Save();
            // The saved code, or the system language when it is null, is what Tr switches to.
            Tr.Use(s.UiLanguageOr(TimeLinkLauncher.Controls.SystemLanguage.Name()));
        }
    }

    // The launcher's half of the Update section: the line says how the
    // launcher is laid out here, and the path says where it is.
    public string LauncherHint
    {
        get
        {
            string channelLine = Tr.T("The channel the launcher updates itself from. Its releases are its own, apart from timeLink's.");
            // Any other layout adds no second sentence, only an empty string.
            string how = Program.Layout.Kind switch
            {
                LauncherKind.Installed => Tr.F("Installed for you in {0}; uninstall it from Apps & features.",
                    ShownPath.Of(Path.GetDirectoryName(Program.Layout.File!)!)),
                LauncherKind.Portable => Tr.F("Portable: everything it keeps is in {0}.",
                    ShownPath.Of(Main.Service.Home.Root)),
                _ => "",
            };
            return Tr.Sentences(channelLine, how);
        }
    }

    // Offered on Linux whether or not the entry is there: someone who
    // moves the AppImage points it at what they have now, and the label
    // is where that shows.
    public bool ShowMenu => Main.Linux;
    /// <summary>
    /// Asked afresh on every read, so the label and hint reflect the entry as it is on disk now.
    /// </summary>
    string? MenuTarget => Shortcuts.LauncherInMenu();
    public bool InMenu => MenuTarget != null;
    /// <summary>
    /// Three cases: no entry, an entry starting this AppImage, or an entry starting some other
    /// file.
    /// </summary>
    public string AddToMenuText =>
        MenuTarget == null ? Tr.T("Add to applications menu")
        : MenuTarget == Program.Layout.File ? Tr.T("Write the menu entry again")
        : Tr.T("Point the menu entry here");
    public string MenuHint
    {
        get
        {
            if (Program.Layout.File == null)
                return Tr.T("Only the AppImage can be added to the menu.");
            if (MenuTarget == null) return Tr.T("Adds timeLink Launcher to your desktop's applications menu, starting this AppImage where it is now.");
            if (MenuTarget != Program.Layout.File)
                return Tr.F("The menu entry starts {0}, not this AppImage.", ShownPath.Of(MenuTarget));
            return Tr.T("timeLink Launcher is in the applications menu. Moved the AppImage? Add it again from its new place.");
        }
    }
    public Command AddToMenuCommand { get; }
    public Command RemoveFromMenuCommand { get; }

    void AddToMenu()
    {
        // Only an AppImage has a file to point the entry at; otherwise nothing happens.
        if (Program.Layout.File is not string appImage) return;
        try
        {
            // The icon asset is copied into memory because the menu entry is written from a byte
            // array.
            using (var stream = AssetLoader.Open(new Uri("avares://TimeLinkLauncher/Assets/timeLink.png")))
            using (var icon = new MemoryStream())
            {
                stream.CopyTo(icon);
                Shortcuts.AddLauncherToMenu(appImage, icon.ToArray());
                Main.ShowToast(Tr.T("timeLink Launcher is in the applications menu."));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Main.ShowToast(Tr.F("The menu entry could not be written: {0}", e.Message));
        }
        // Raised whether writing worked or not, since the entry on disk may have changed either
        // way.
        RaiseAll([nameof(InMenu), nameof(AddToMenuText), nameof(MenuHint)]);
    }

    void RemoveFromMenu()
    {
        try
        {
            Shortcuts.RemoveLauncherFromMenu();
            Main.ShowToast(Tr.T("timeLink Launcher is out of the applications menu."));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Main.ShowToast(Tr.F("The menu entry could not be removed: {0}", e.Message));
        }
        RaiseAll([nameof(InMenu), nameof(AddToMenuText), nameof(MenuHint)]);
    }

    public MainViewModel Main { get; }
    public IReadOnlyList<ChannelOption> Channels { get; }
    public IReadOnlyList<LauncherChannelOption> LauncherChannels { get; }

    // Changing it checks the releases again at once.
    public string LauncherChannel
    {
        get => Main.Service.LauncherChannel;
        set
        {
            // The same channel or a name that is not a channel is ignored, so nothing is saved or
            // checked again.
            if (value == Main.Service.LauncherChannel || !Versions.IsChannel(value)) return;
            s.LauncherChannel = value;
            Save();
            // Both option lists re-raise IsPicked so every radio choice reflects the change.
            foreach (var o in LauncherChannels) o.Changed();
            foreach (var o in Channels) o.Changed();
            Raise(nameof(ChannelHint));
            // Fire and forget: the release check runs on its own and the setter returns at once.
            _ = Main.Home.CheckReleasesAsync();
        }
    }

    /// <summary>
    /// A failed save leaves the change in memory and tells the user; it does not undo the setter.
    /// </summary>
    void Save()
    {
        try { Main.Service.SaveSettings(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Main.ShowToast(Tr.F("The settings could not be saved: {0}", e.Message));
        }
    }

    public string Channel
    {
        get => Main.Service.DefaultChannel;
        set
        {
            if (value == s.DefaultChannel || !Versions.IsChannel(value)) return;
            s.DefaultChannel = value;
            Save();
            foreach (var o in Channels) o.Changed();
            Raise(nameof(ChannelHint));
        }
    }

    /// <summary>
    /// The about text of the picked channel comes first, then a note that builds already made keep
    /// their own channel.
    /// </summary>
    public string ChannelHint => Tr.Sentences(
        ChannelPickerViewModel.AboutOf(Main.Service, Channel, ChannelPickerViewModel.All
            .FirstOrDefault(c => c.Id == Channel).About ?? ""),
        Tr.T("Builds you have keep their own channel."));

    public string BuildsFolder
    {
        get => ShownPath.Of(Main.Service.BuildsFolder);
        set
        {
            // Blank text clears the setting back to the default; a path typed with a tilde gets
            // the home folder again.
            s.BuildsFolder = string.IsNullOrWhiteSpace(value) ? null
                : ShownPath.Typed(value.Trim());
            Save();
            Raise(nameof(BuildsFolder));
        }
    }
    public string Work
    {
        get => ShownPath.Of(Main.Service.Work);
        set
        {
            // As for the builds folder, then the newly chosen folder is measured.
            s.Work = string.IsNullOrWhiteSpace(value) ? null
                : ShownPath.Typed(value.Trim());
            Save();
            Raise(nameof(Work));
            MeasureWork();
        }
    }
    public string WorkNote
    {
        get
        {
            // Deleting wins over measuring, which wins over the size; for example 0 bytes gives
            // the nothing-kept line.
            if (FreeSpaceCommand.IsBusy) return Tr.T("Deleting the build files…");
            if (measuring) return Tr.T("Measuring the build files…");
            return workBytes is > 0 and var n
                ? Tr.F("{0} kept to make updates quicker.", Durations.Size(n))
                : Tr.T("Nothing kept yet.");
        }
    }
    public BusyCommand CheckCommand => Main.Home.CheckCommand;

    public bool CheckUpdates
    {
        get => s.CheckUpdates;
        set { s.CheckUpdates = value; Save(); Raise(nameof(CheckUpdates)); }
    }

    public bool ShortcutsOpenLauncher
    {
        get => s.ShortcutsOpenLauncher ?? false;
        set { s.ShortcutsOpenLauncher = value; Save(); Raise(nameof(ShortcutsOpenLauncher)); }
    }

    /// <summary>
    /// Shows three parts of the assembly version, with a fixed fallback when the assembly has none.
    /// </summary>
    public string Version =>
        "timeLink Launcher " + (typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "3.0.0");

    public Command DoneCommand { get; }
    public Command ChangeBuildsCommand { get; }
    public Command ChangeWorkCommand { get; }
    public Command DefaultWorkCommand { get; }
    public BusyCommand FreeSpaceCommand { get; }
    public Command ReleaseNotesCommand { get; }

    // Off the click: measuring the folder can take a while.
    void MeasureWork()
    {
        string folder = Main.Service.Work;
        measuring = true;
        Raise(nameof(WorkNote));
        FreeSpaceCommand.Changed();
        Task.Run(() =>
        {
            long bytes = Disk.WorkBytes(folder);
            // The result and the cleared flag are set on the UI thread, together with the note and
            // the command's enabled state.
            Ui.Post(() => { workBytes = bytes; measuring = false; Raise(nameof(WorkNote)); FreeSpaceCommand.Changed(); });
        });
    }

    /// <summary>
    /// The size is taken before deleting, because the measurement in the finally block replaces it;
    /// that measurement runs even when deleting throws.
    /// </summary>
    async Task FreeSpaceAsync(BusyCommand busy, CancellationToken cancel)
    {
        string folder = Main.Service.Work;
        long freed = workBytes ?? 0;
        // Raised so the note switches to its deleting text while the command is busy.
        Raise(nameof(WorkNote));
        try
        {
            await Task.Run(() => Disk.FreeWork(folder));
            Main.ShowToast(Tr.F("Freed {0} of build files. The next update makes them again.", Durations.Size(freed)));
        }
        finally { MeasureWork(); }
    }

    public sealed class ChannelOption : ViewModelBase
    {
        SettingsViewModel vm;
        string id, name, about;
        string? version;

        /// <summary>
        /// Assigns the owner and all four texts in one tuple.
        /// </summary>
        public ChannelOption(SettingsViewModel owner, string id, string name, string about, string? version)
            => (vm, this.id, this.name, this.about, this.version) = (owner, id, name, about, version);

        public string Id => id;
        public string Name => Tr.T(name);
        public string About => Tr.T(about);
        /// <summary>
        /// A null version means the releases for this channel have not been checked yet.
        /// </summary>
        public string Version => version is null ? Tr.T("Not checked yet") : Versions.Shown(version);
        /// <summary>
        /// A false from the control is ignored; only picking another option changes the channel,
        /// which unpicks this one through Changed.
        /// </summary>
        public bool IsPicked { get => vm.Channel == id; set { if (value) vm.Channel = id; } }
        public void Changed() => Raise(nameof(IsPicked));
    }

    // The launcher's channel, picked the same way as the timeLink one.
    public sealed class LauncherChannelOption : ViewModelBase
    {
        SettingsViewModel vm;
        string id, name;

        public LauncherChannelOption(SettingsViewModel owner, string id, string name)
            => (vm, this.id, this.name) = (owner, id, name);

        public string Id => id;
        public string Name => Tr.T(name);
        public bool IsPicked { get => vm.LauncherChannel == id; set { if (value) vm.LauncherChannel = id; } }
        public void Changed() => Raise(nameof(IsPicked));
    }

    /// <summary>
    /// ToString returns the name so a control showing the record directly shows the language's
    /// name.
    /// </summary>
    public sealed record UiLanguageChoice(string? Code, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Without a host window there is no folder dialog, and a cancelled dialog returns null and
    /// changes nothing.
    /// </summary>
    async Task ChangeBuildsAsync()
    {
        var host = Main.Host;
        if (host == null) return;
        string? picked = await host.PickFolderAsync(Tr.T("Where builds go"),
            Main.Service.BuildsFolder);
        // Going through the property saves the full path and raises the change.
        if (picked != null) BuildsFolder = Path.GetFullPath(picked);
    }

    async Task ChangeWorkAsync()
    {
        var host = Main.Host;
        if (host == null) return;
        string? picked = await host.PickFolderAsync(Tr.T("Where the build files go"),
            Main.Service.Work);
        if (picked != null) Work = Path.GetFullPath(picked);
    }

    /// <summary>
    /// Saves once more on leaving, then goes back to the home page.
    /// </summary>
    void Done()
    {
        Save();
        Main.ShowHome();
    }
}
