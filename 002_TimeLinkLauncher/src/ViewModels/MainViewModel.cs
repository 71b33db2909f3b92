using System;
using System.Collections.Generic;
using System.Linq;
using TimeLinkLauncher.Core;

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
