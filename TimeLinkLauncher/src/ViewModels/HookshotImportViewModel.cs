/*
 * Finds Hookshot save sources, in the default places or in a folder the user picks, and copies one
 * into timeLink's save location. Choosing a source resolves the target; when the import would
 * replace an existing timeLink save the view switches to asking and waits for Replace or Keep,
 * otherwise it imports straight away. Run checks the target again, imports, marks the Hookshot
 * offer as answered, closes the modal and reports the slot count in a toast. The chosen and target
 * fields together decide whether the dialog is asking or listing, and a failed import clears both
 * and shows the message as Problem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>
/// Import saves from Hookshot. Nothing here modifies Hookshot: the slots are copied, and Hookshot's own save
/// folder and game folder stay exactly where they are. See <see cref="HookshotSaves.Import"/> for what is and
/// is not brought across.
/// </summary>
public sealed class HookshotImportViewModel : ViewModelBase
{
    public MainViewModel Main { get; }
    private SaveEnvironment Env => Main.Service.SaveEnv;

    private HookshotSource chosen;
    private string target;
    private string problem;
    private bool busy;

    public List<Source> Sources { get; private set; } = new();
    public bool HasSources => Sources.Count > 0;
    public bool NoSources => Sources.Count == 0;

    /// <summary>
    /// Only the hint text differs by platform; the search itself is left to HookshotSaves.Find.
    /// </summary>
    public string NoneText => !Main.Linux ? Tr.T("No Hookshot save in Games\\Hookshot in your user folder. If your Hookshot game folder is somewhere else, choose it.")
        : Tr.T("No Hookshot save in ~/.local/share/hookshot. If yours are somewhere else, choose the folder.");
    public string Sub => Tr.T("Your Hookshot saves are copied into timeLink. They stay in Hookshot as they are.");

    /// <summary>Overwriting a timeLink save is the one choice here that is not free to change afterwards.</summary>
    public bool Asking => chosen != null && target != null;
    public bool Listing => !Asking;
    public string AskText => chosen != null && target != null
        ? Tr.F("timeLink already has a save in {0}. Replace it with Hookshot's ({1})? timeLink's save is backed up first.", ShownPath.Of(target), SaveText.Long(chosen.Slots, DateTime.Now))
        : "";

    public string Problem
    {
        get => problem;
        set { if (Set(ref problem, value)) { Raise(nameof(HasProblem)); } }
    }

    public bool HasProblem => problem != null;

    public HookshotImportViewModel(MainViewModel main)
    {
        Main = main;
        CloseCommand = new Command(() => Main.Modal = null);
        PickFolderCommand = new Command(() => PickFolderAsync());
        SettingsCommand = new Command(() => Main.Modal = new HookshotSettingsViewModel(Main));
        ReplaceCommand = new Command(() => Run(overwrite: true));
        // Only chosen is cleared, which is enough to leave Asking because it needs both chosen and
        // target.
        KeepCommand = new Command(() => { chosen = null; RaiseAll(nameof(Asking), nameof(Listing)); });
        Load(folder: null);
    }

    public Command CloseCommand { get; }
    public Command PickFolderCommand { get; }
    public Command SettingsCommand { get; }
    public Command ReplaceCommand { get; }
    public Command KeepCommand { get; }

    private void Load(string folder)
    {
        Sources = HookshotSaves.Find(Env, folder).Select(s => new Source(this, s)).ToList();
        // A problem is shown only for a folder the user picked; an empty default search shows
        // NoneText instead.
        if (folder != null && Sources.Count == 0)
        {
            Problem = Tr.F("No Hookshot save in {0}: choose the folder that holds account.sav and the slot folders, or a Hookshot game folder.", ShownPath.Of(folder));
        }
        // Sources is replaced with a new list rather than changed in place, so raising these names
        // is how the view learns of it.
        RaiseAll(nameof(Sources), nameof(HasSources), nameof(NoSources));
    }

    private async Task PickFolderAsync()
    {
        IWindowHost host = Main.Host;
        if (host == null) return;
        string picked = await host.PickFolderAsync(Tr.T("Your Hookshot saves, or your Hookshot game folder"), null);
        // A cancelled picker leaves the current list and any problem as they were.
        if (picked == null) return;
        Problem = null;
        Load(picked);
    }

    private void Choose(HookshotSource source)
    {
        Problem = null;
        try
        {
            string timeLinkSaves = Saves.ImportTarget(Env);
            chosen = source;
            if (HookshotSaves.WouldReplace(timeLinkSaves))
            {
                // Target is set before raising so AskText already has both values to format.
                target = timeLinkSaves; RaiseAll(nameof(Asking), nameof(Listing), nameof(AskText));
            }
            else
            {
                target = timeLinkSaves;
                Run(overwrite: false);
            }
        }
        catch (SaveFailure ex)
        {
            Problem = ex.Message;
        }
    }

    private void Run(bool overwrite)
    {
        // The busy flag stops a second Run while one is under way, and a Run with nothing chosen
        // or no target does nothing.
        if (busy || chosen == null || target == null) return;
        busy = true;
        try
        {
            // Recomputed now rather than trusted from Choose, in case anything moved since.
            if (Saves.ImportTarget(Env) != target)
            {
                throw new SaveFailure(Tr.T("timeLink's save location changed. Choose the Hookshot save again and review the import."));
            }

            SaveCopy result = HookshotSaves.Import(chosen, target, Env.BackupRoot, overwrite);
            Main.Service.Settings.HookshotSavesAsked = true;
            Main.Home.HookshotOffer = null;
            // Failing to save settings is ignored, so an import that succeeded is still reported;
            // the asked flag stays set in memory.
            try { Main.Service.SaveSettings(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

            Main.Modal = null;
            // Tr.P picks the singular or plural text by slot count, and the backup path fills {1}
            // only when an earlier timeLink save was backed up.
            Main.ShowToast(result.Backup != null
                ? Tr.P(result.Slots.Count, "Imported 1 save slot from Hookshot. timeLink's earlier save is in {1}", "Imported {0} save slots from Hookshot. timeLink's earlier save is in {1}", ShownPath.Of(result.Backup))
                : Tr.P(result.Slots.Count, "Imported 1 save slot from Hookshot.", "Imported {0} save slots from Hookshot."));
            Main.Home.Refresh();
            // The saves page reloads only if it is the page being shown.
            if (Main.Page is SavesViewModel saves) saves.Reload();
        }
        catch (Exception ex) when (ex is SaveFailure or IOException or UnauthorizedAccessException)
        {
            // Clearing both returns the dialog to the list so another source can be chosen.
            chosen = null;
            target = null;
            RaiseAll(nameof(Asking), nameof(Listing));
            Problem = ex.Message;
        }
        finally
        {
            busy = false;
        }
    }

    public sealed class Source : ViewModelBase
    {
        private HookshotSource source;

        public Source(HookshotImportViewModel owner, HookshotSource source)
        {
            this.source = source;
            // Import is enabled only for a valid source.
            ImportCommand = new Command(() => owner.Choose(this.source), () => this.source.Valid);
        }

        public HookshotSource Value => source;
        public string Where => ShownPath.Of(source.Path);
        public string WhereFull => source.Path;
        /// <summary>
        /// Invalid sources list every problem joined by "; ", so problems "a" and "b" read "Cannot
        /// be imported: a; b".
        /// </summary>
        public string Summary => source.Valid ? SaveText.Long(source.Slots, DateTime.Now)
            : Tr.F("Cannot be imported: {0}", string.Join("; ", source.Problems));
        public bool Valid => source.Valid;

        public Command ImportCommand { get; }
    }
}
