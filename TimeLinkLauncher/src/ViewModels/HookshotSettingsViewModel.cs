/*
 * Previews, then carries out, the copy of Hookshot settings from a source game folder into one
 * built timeLink version. The constructor finds the source candidates and the built targets.
 * Refresh runs a dry-run import whenever the source or the target changes, keeping the preview,
 * the file list and any error. Import repeats that call for real, using the preview's timestamp,
 * and then moves the launcher's language to match. Every state change ends in Changed, which
 * re-notifies all bound properties and ImportCommand.
 */
using System.IO;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>
/// Hookshot's own settings copied into one built timeLink version. Before anything is written,
/// the dialog previews the files, the backup and the skipped options. The game language comes
/// along with the settings, and it also becomes the launcher's language.
/// </summary>
public sealed class HookshotSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Null until exactly one root qualifies or the user picks a folder.
    /// </summary>
    private string? sourceFolder;
    private BuildEntry? target;
    private HookshotSettingsCopy? preview;
    private string? problem;
    private bool busy;

    // More than one place it was found, in which case where they came from is the question to ask.
    private readonly bool severalSources;
    /// <summary>
    /// File names from the source alone, so they show even before a target is chosen.
    /// </summary>
    private IReadOnlyList<string> files = [];
    // The preview's time, which names the backup the import then writes.
    private DateTime reviewed;

    public HookshotSettingsViewModel(MainViewModel main)
    {
        Main = main;
        BackCommand = new Command(() => Main.Modal = new HookshotImportViewModel(Main));
        CloseCommand = new Command(() => Main.Modal = null);
        PickFolderCommand = new Command(() => _ = PickFolderAsync());
        ImportCommand = new Command(Import, () => CanImport);

        // Only built versions are offered, and none is preselected, so NeedsTarget prompts for a
        // choice.
        Targets = main.Service.Registry.Builds.Where(main.Service.IsBuilt).ToList();
        target = null;

        // A root qualifies with either file. If two roots qualify, severalSources is true and
        // sourceFolder stays null, so the hint asks the user to choose.
        var found = HookshotSaves.Roots(main.Service.SaveEnv)
            .Where(r => File.Exists(Path.Combine(r, "hookshot_options.ini"))
                        || File.Exists(Path.Combine(r, "language.txt"))).ToList();
        severalSources = found.Count > 1;
        sourceFolder = found.Count == 1 ? found[0] : null;
        // Fills the file list for a single found source, but the preview stays null until a target
        // is chosen.
        Refresh();
    }

    public MainViewModel Main { get; }

    public IReadOnlyList<BuildEntry> Targets { get; }
    public bool HasTargets => Targets.Count > 0;
    public bool NoTargets => !HasTargets;

    public string? SourcePath => ShownPath.Of(sourceFolder);
    public bool HasSource => sourceFolder is not null;
    public string SourceHint => severalSources
        ? Tr.T("Several Hookshot folders have settings. Choose the game folder you want to import from.")
        : Tr.T("Choose your Hookshot game folder, which holds hookshot_options.ini or language.txt.");

    public string? TargetPath => ShownPath.Of(Target?.Folder);
    public bool HasTarget => Target is not null;
    public bool NeedsTarget => HasTargets && !HasTarget;

    public string FilesText => files.Count > 0
        ? Tr.F("Files to import: {0}.", string.Join(", ", files))
        : "";
    public bool HasFiles => files.Count > 0;

    public string BackupText => preview?.Backup is { } b
        ? Tr.F("Existing files will be backed up in {0}.", ShownPath.Of(b))
        : Tr.T("There are no matching timeLink files to back up.");
    public bool HasPreview => preview is not null;

    public string SkippedText => preview?.SkippedKeys is { Count: > 0 } k
        ? Tr.P(k.Count,
            "1 Hookshot option is unknown to timeLink or has a value it does not take, and will be skipped: {1}.",
            "{0} Hookshot options are unknown to timeLink or have a value it does not take, and will be skipped: {1}.",
            string.Join(", ", k))
        : "";
    public bool HasSkipped => preview?.SkippedKeys.Count > 0;

    // The language only changes when the source has one and it differs.
    private string? LanguageChange
    {
        get
        {
            if (preview?.Language is not { } lang) return null;
            var current = Languages.Normalize(Main.Service.Settings.Language);
            // If the launcher is on "en" and the preview has "de", this gives "de". It gives null
            // when they match or when the launcher's language does not normalize.
            return current is null || current == lang ? null : lang;
        }
    }

    public string LanguageText => LanguageChange is { } lang
        ? Tr.F("The launcher's game language also becomes {0}, so updating this version keeps it. Other versions take it when they are next updated.", Tr.T(Languages.NameOf(lang)))
        : "";
    public bool HasLanguageText => LanguageChange is not null;
    public string? Problem => problem;
    public bool HasProblem => problem is not null;
    public bool CanImport => !busy && preview is not null;

    public BuildEntry? Target
    {
        get => target;
        // Refresh runs only when Set reports a change of selection.
        set { if (Set(ref target, value)) Refresh(); }
    }

    public Command BackCommand { get; }
    public Command CloseCommand { get; }
    public Command PickFolderCommand { get; }
    public Command ImportCommand { get; }

    private async System.Threading.Tasks.Task PickFolderAsync()
    {
        // Without a host there is no picker. A cancelled pick returns null and keeps the current
        // folder and preview.
        if (Main.Host is not { } host) return;
        var folder = await host.PickFolderAsync(Tr.T("Your Hookshot game folder"), sourceFolder);
        if (folder is null) return;
        sourceFolder = folder;
        Refresh();
    }

    private void Refresh()
    {
        problem = null;
        // Cleared before the attempt, so a failed dry run leaves CanImport false and the error in
        // Problem.
        preview = null;
        files = [];
        // Each preview gets a fresh timestamp, which the later import reuses.
        reviewed = DateTime.Now;
        try
        {
            if (sourceFolder is not null)
            {
                files = HookshotSettings.FilesIn(sourceFolder);
                if (Target is not null)
                {
                    // A dry run, so the preview lists the files and the language change.
                    preview = HookshotSettings.Import(sourceFolder, Target.Folder,
                        Main.Service.SaveEnv.BackupRoot, overwrite: true, dryRun: true, now: () => reviewed,
                        optionsFile: Main.Service.OptionsFileOf(Target.Folder));
                }
            }
        }
        catch (Exception ex) when (ex is SaveFailure or IOException or UnauthorizedAccessException)
        {
            // Only these failure kinds become a shown problem. Anything else propagates.
            problem = ex.Message;
        }
        Changed();
    }

    private void Import()
    {
        // Also stops a second run while busy or after a failed preview.
        if (!CanImport || sourceFolder is null || Target is null) return;
        busy = true;
        problem = null;
        // Notifies before the work starts so the button disables during the import.
        Changed();
        try
        {
            // The folder can have changed or vanished between the preview and the import.
            if (!Main.Service.IsBuilt(Target))
                throw new SaveFailure(Tr.T("This timeLink version is no longer built. Build it before importing settings."));
            // Read before the real import, from the preview the user saw.
            var change = LanguageChange;
            // The launcher setting is changed below too, only when the copied language matches
            // the preview.
            var copied = HookshotSettings.Import(sourceFolder, Target.Folder,
                Main.Service.SaveEnv.BackupRoot, overwrite: true, now: () => reviewed,
                optionsFile: Main.Service.OptionsFileOf(Target.Folder));
            // The launcher's language follows the one that was imported.
            if (change is not null && copied.Language == change)
            {
                Main.Service.Settings.Language = change;
                // A failed settings save is ignored. The in-memory language has already changed
                // and the import still counts as done.
                try { Main.Service.SaveSettings(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            // Reached only on success, so a failure keeps the dialog open with its problem.
            Main.Modal = null;
            Main.ShowToast(copied.Backup is not null
                ? Tr.F("Imported Hookshot settings into {0}. The earlier files are in {1}.", Target.Name, ShownPath.Of(copied.Backup))
                : Tr.F("Imported Hookshot settings into {0}.", Target.Name));
            Main.Home.Refresh();
        }
        catch (Exception ex) when (ex is SaveFailure or IOException or UnauthorizedAccessException)
        {
            // When a SaveFailure carries a backup path, the path is appended so the user can find
            // the earlier files.
            problem = ex is SaveFailure { Backup: { } b }
                ? Tr.Sentences(ex.Message, Tr.F("Backup: {0}.", ShownPath.Of(b)))
                : ex.Message;
        }
        finally
        {
            // Runs even on failure, so Import can be tried again.
            busy = false;
            Changed();
        }
    }

    private void Changed()
    {
        // These names must match the bound properties. A new property left out here will not
        // refresh in the view.
        RaiseAll("SourcePath", "HasSource", "TargetPath", "HasTarget", "NeedsTarget",
            "FilesText", "HasFiles", "BackupText", "HasPreview", "SkippedText", "HasSkipped",
            "LanguageText", "HasLanguageText", "Problem", "HasProblem", "CanImport");
        // Makes the button re-query CanImport after busy or the preview changes.
        ImportCommand.Changed();
    }
}
