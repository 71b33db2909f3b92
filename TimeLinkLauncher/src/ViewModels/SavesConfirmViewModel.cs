using System;
using System.Collections.Generic;
using System.Linq;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>The one review an import or export reads from: both sides, what gets replaced, the backup, and the refusals said up front.</summary>
public sealed class SavesConfirmViewModel : ViewModelBase
{
    /// <summary>Reads both sides from disk for review.</summary>
    public SavesConfirmViewModel(SavesViewModel page, SaveOp op)
    {
        Page = page;
        Op = op;
        BackCommand = new Command(() => page.Main.Navigate(page));
        // Enabled only when the review found no problem and both sides resolved to a real folder,
        // so a failed locate leaves the button disabled rather than letting Run fail later.
        RunCommand = new Command(Run, () => Problem is null && From.Path is not null && To.Path is not null);
        Refresh();
    }

    /// <summary>Back.</summary>
    public SavesViewModel Page { get; }

    /// <summary>What is being asked of.</summary>
    public SaveOp Op { get; }

    private LauncherService Service => Page.Main.Service;

    // ---- What the review shows; also read back by the result ----

    /// <summary>The side being copied from, with what is there to copy.</summary>
    public SaveSide From { get; private set; } = null!;

    /// <summary>The side being copied over.</summary>
    public SaveSide To { get; private set; } = null!;

    /// <summary>From's slots.</summary>
    public IReadOnlyList<SlotViewModel> FromSlots => SaveViews.Slots(From.Slots);

    /// <summary>To's slots, which is what gets replaced.</summary>
    public IReadOnlyList<SlotViewModel> ToSlots => SaveViews.Slots(To.Slots);

    /// <summary>Nothing at from to copy.</summary>
    public bool FromEmpty => From.Slots.Count == 0;

    /// <summary>Nothing at to for a copy to throw away. Still a copy: the account move goes with it.</summary>
    public bool ToEmpty => To.Slots.Count == 0;

    /// <summary>From, shortened for display.</summary>
    public string FromWhere => SaveViews.Short(From.Where);

    /// <summary>To, likewise.</summary>
    public string ToWhere => SaveViews.Short(To.Where);

    /// <summary>Where To is moved to first; null until there is something there.</summary>
    public string? Backup { get; private set; }

    // The review's time, which names the backup the copy then writes.
    private readonly DateTime reviewed = DateTime.Now;

    /// <summary>Why this will not run, or null. Refusals are said here, before the button is there to be pressed.</summary>
    public string? Problem { get; private set; }

    /// <summary>"Import saves from nx2navi", or the export.</summary>
    public string Title => Op.Mode == SaveMode.Export
        ? Tr.F("Export saves to {0}", To.Name)
        : Tr.F("Import saves from {0}", From.Name);

    /// <summary>What to check, using the name the button will have.</summary>
    public string Sub => Tr.F("Check what gets replaced. Nothing changes until you choose {0}.", Op.Verb);

    /// <summary>"Import" or "Export"; the button, and the later lines.</summary>
    public string Verb => Op.Verb;

    /// <summary>What the copy throws away.</summary>
    public string Replaced => Tr.F(
        Op.KeepSettings ? "Replaced in {0}: {1}, its account.sav."
                        : "Replaced in {0}: {1}, its account.sav, and its game settings (option.sav).",
        To.Name,
        To.Slots.Count == 0 ? Tr.T("nothing saved yet") : SaveText.Long(To.Slots, System.DateTime.Now));

    /// <summary>"Keep nx2navi's game settings (option.sav)".</summary>
    public string KeepLabel => Op.Mode == SaveMode.Export
        ? Tr.F("Keep {0}'s game settings (option.sav)", To.Name)
        : Tr.T("Keep timeLink's game settings (option.sav)");

    /// <summary>Bound to the checkbox; the backup names this.</summary>
    public bool KeepSettings
    {
        get => Op.KeepSettings;
        set
        {
            // Writes through to Op, so Run and the result screen read the same choice the checkbox
            // shows.
            Op.KeepSettings = value;
            // Replaced's wording and the dry run's backup depend on whether option.sav is kept, so
            // the review is read again and raised together with the checkbox.
            Refresh();
            RaiseAll(nameof(KeepSettings), nameof(Replaced), nameof(BackupLine));
        }
    }

    /// <summary>"Backup first, to …", or why there is none, so the same line holds a first import.</summary>
    public string BackupLine => Backup is null
        ? (Problem ?? Tr.T("Nothing there yet to back up."))
        : Tr.F("Backup first, to {0}", ShownPath.Of(Backup));

    /// <summary>Said in advance, for the import that starts the game straight after.</summary>
    public string CloseFirst => Op.Set is null ? Tr.T("Close the game first.")
        : Op.Set.Display.Contains('/') ? Tr.T("Close the game and the emulator first.")
        : Tr.F("Close the game and {0} first.", Op.OtherName);

    // ---- Commands ----

    /// <summary>Back.</summary>
    public Command BackCommand { get; }

    /// <summary>Do the copy.</summary>
    public Command RunCommand { get; }

    // ---- Logic ----

    /// <summary>timeLink's one place for this operation; the same answer the launch uses.</summary>
    private SaveSide TimeLinkSide()
    {
        // Import writes into whatever ImportTarget names, while export reads from the profile Pick
        // chooses for timeLink in the shared list, so the two directions may resolve to different
        // folders.
        var dir = Op.Mode == SaveMode.Import ? Saves.ImportTarget(Page.Env) : Saves.Pick(Saves.Shared(Page.Env).Profiles, "timeLink", null).Path;
        return new SaveSide("timeLink", dir, Saves.Describe(dir), dir, Emulator: false);
    }

    /// <summary>Fills both sides from what is on disk now, and checks it for anything that would stop the copy.</summary>
    private void Refresh()
    {
        Problem = null;
        SaveSide other;
        try
        {
            // Locate or Pick may refuse, for example when the folder cannot be found; the other
            // side is then kept with no slots so the review still renders, and Problem holds the
            // reason.
            var (display, profiles) = Saves.Locate(Op.Program, Op.Folder, Page.Env);
            var profile = Saves.Pick(profiles, Op.OtherName, Op.Profile);
            other = new SaveSide(Op.OtherName,
                profile.Path + (profiles.Count > 1 ? Tr.F(" (profile {0}…)", profile.Id[..System.Math.Min(8, profile.Id.Length)]) : ""),
                Saves.Describe(profile.Path), profile.Path, Emulator: true);
        }
        catch (SaveFailure e)
        {
            Problem = e.Message;
            // Built without a usable path, which keeps Run disabled through the command's check.
            other = new SaveSide(Op.OtherName, Op.Folder ?? "", [], Emulator: true);
        }

        SaveSide ours;
        try { ours = TimeLinkSide(); }
        catch (SaveFailure e)
        {
            Problem = e.Message;
            // Fallback location shown only for display; it carries no path to copy, so it too
            // keeps Run disabled.
            ours = new SaveSide("timeLink", System.IO.Path.Combine(Page.Env.TimeLinkUser, "save"), [], Emulator: false);
        }

        (From, To) = Op.Mode == SaveMode.Import ? (other, ours) : (ours, other);

        if (From.Path is { } src && To.Path is { } dst)
        {
            // Dry run of the same copy the Run button makes, so the backup path and any refusal
            // are known before the button is pressed; nothing is written here. Only SaveFailure,
            // IO and access errors become Problem, and any other exception escapes the
            // constructor.
            try { Backup = Saves.Copy(src, dst, Page.Env.BackupRoot, Op.Mode == SaveMode.Import ? "import" : "export", Op.Program.Name, Op.KeepSettings, true, true, now: () => reviewed).Backup; }
            catch (Exception e) when (e is SaveFailure or System.IO.IOException or System.UnauthorizedAccessException) { Problem = e.Message; }
        }
    }

    /// <summary>Copies, checking again first that the import's target has not moved since the review.</summary>
    private void Run()
    {
        var main = Page.Main;
        try
        {
            // The import's target is checked again here: it may have changed since the review.
            if (Op.Mode == SaveMode.Import && Saves.ImportTarget(Page.Env) != To.Path)
                throw new SaveFailure(Tr.T("timeLink's save location changed. Go back and review the import again."));
            var res = Saves.ImportExport(Op.Mode == SaveMode.Import, Op.Program, Op.Folder, Page.Env, Op.Profile, Op.KeepSettings, now: () => reviewed);
            if (Op.Mode == SaveMode.Import && Op.Program.Name == "nx2navi")
            {
                // An import from nx2navi answers the one-time question about its saves.
                Service.Settings.Nx2naviSavesAsked = true;
                // Only IO and access failures are swallowed here: the copy itself already
                // succeeded, and losing this flag only means the nx2navi question is asked once
                // more.
                try { Service.SaveSettings(); } catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { } // The gate stays open until it is saved; the ask just comes back once.

                // Clearing the offer removes the home screen's nx2navi prompt now that the
                // question is answered.
                main.Home.Nx2naviOffer = null;
            }
            main.Navigate(new SavesResultViewModel(this, SaveResult.Done, res.Backup, null));
        }
        catch (SaveFailure e)
        {
            // Running and Waiting get their own result screens with a fixed explanation; every
            // other refusal reason shows the exception's message as written.
            var kind = e.Reason switch { SaveRefusal.Running => SaveResult.Running, SaveRefusal.Waiting => SaveResult.Waiting, _ => SaveResult.Failed };
            // The failure can still carry a backup, because the backup is made before the copy is
            // refused, and the result then says where it went.
            main.Navigate(new SavesResultViewModel(this, kind, e.Backup, e.Message, e.Who));
        }
        catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            main.Navigate(new SavesResultViewModel(this, SaveResult.Failed, null, e.Message));
        }
    }

    /// <summary>The result's Retry.</summary>
    public void Retry() => Run();

    /// <summary>What the target has now, for the result's count.</summary>
    public IReadOnlyList<SaveSlot> TargetSlotsNow() => To.Path is null ? [] : Saves.Describe(To.Path);
}

/// <summary>Either copy's outcome: done, refused while the game runs, waiting, or failed.</summary>
public sealed class SavesResultViewModel : ViewModelBase
{
    /// <summary>A copy says what it did, or why not.</summary>
    public SavesResultViewModel(SavesConfirmViewModel confirm, SaveResult kind, string? backup, string? message, IReadOnlyList<string>? who = null)
    {
        Confirm = confirm;
        Kind = kind;
        Backup = backup;
        Message = message;
        Who = who ?? [];
        var main = confirm.Page.Main;

        BackCommand = new Command(() =>
        {
            // Reloaded before navigating so the Saves page, and the toast's count, reflect what
            // the copy left on disk.
            confirm.Page.Reload();
            main.Navigate(confirm.Page);
            // The toast only follows a completed copy; refusals return without one.
            if (Done) main.ShowToast(DoneToast);
        });
        // Retry reruns the confirm screen's Run with the review as it stood, including the import
        // target check, rather than reviewing again.
        RetryCommand = new Command(confirm.Retry);
        // Host may be absent, in which case the button does nothing.
        BackupCommand = new Command(() => { if (Backup is not null) main.Host?.Open(Backup); });
    }

    /// <summary>The screen it came from; what to run again, on either of its sides.</summary>
    public SavesConfirmViewModel Confirm { get; }

    /// <summary>Why it ended.</summary>
    public SaveResult Kind { get; }

    /// <summary>Where the replaced saves were set aside; null when there were none.</summary>
    public string? Backup { get; }

    /// <summary>What it said about itself, where that is to be read as it stands.</summary>
    public string? Message { get; }

    /// <summary>Who is playing, when a game was running.</summary>
    public IReadOnlyList<string> Who { get; }

    /// <summary>Whether it ran.</summary>
    public bool Done => Kind == SaveResult.Done;

    /// <summary>True for every refusal, regardless of whether a backup exists.</summary>
    public bool Refused => !Done;

    /// <summary>True when there is a backup, so that the Backup button needs to show.</summary>
    public bool HasBackup => Backup is not null;

    /// <summary>How it went, in a few words.</summary>
    public string Heading => Kind switch
    {
        SaveResult.Done => Confirm.Op.Mode == SaveMode.Import ? Tr.F("Saves imported from {0}", Confirm.From.Name) : Tr.F("Saves exported to {0}", Confirm.To.Name),
        SaveResult.Running => Tr.T("Close the game first"),
        SaveResult.Waiting => Tr.T("NX2navi has a save waiting"),
        _ => Tr.T("The saves were not copied"),
    };

    /// <summary>The why, where it is a refusal.</summary>
    public string Sub => Kind switch
    {
        SaveResult.Done => Tr.F(Confirm.Op.KeepSettings ? "{0} now has {1}, with its own game settings kept." : "{0} now has {1}.", Confirm.To.Name, SaveText.Long(Confirm.TargetSlotsNow(), System.DateTime.Now)),
        SaveResult.Running => Tr.F("{0} is running. A running game can write its save again when it quits, and undo the copy. Close it, then try again.", Who.Count > 0 ? string.Join(Tr.T(" and "), Who) : Tr.T("A game")),
        SaveResult.Waiting => Tr.T("NX2navi writes a save to profile/save-tx first and moves it into place at its next start; until then that is the save it loads. Start NX2navi and quit it, then try again."),
        _ => Message ?? "",
    };

    /// <summary>What the tab says on coming back: from the count now, which is the number the slots show.</summary>
    public string DoneToast
    {
        get
        {
            // Read from disk at the moment the toast is built, not from the review, so the number
            // matches the slots the Saves page then shows.
            int n = Confirm.TargetSlotsNow().Count;
            return Confirm.Op.Mode == SaveMode.Import
                ? Tr.P(n, "Imported 1 save slot from {1}.", "Imported {0} save slots from {1}.", Confirm.From.Name)
                : Tr.P(n, "Exported 1 save slot to {1}.", "Exported {0} save slots to {1}.", Confirm.To.Name);
        }
    }

    /// <summary>The backup line under the result.</summary>
    public string Faint => Done ? (HasBackup ? Tr.F("The saves it replaced are backed up, in {0}.", ShownPath.Of(Backup!)) : Tr.T("There was nothing there to back up."))
        : (HasBackup ? Tr.F("Nothing was changed. The backup made first is in {0}.", ShownPath.Of(Backup!)) : Tr.T("Nothing was changed."));

    /// <summary>Back to Saves.</summary>
    public Command BackCommand { get; }

    /// <summary>Runs it again, for when the game has been closed.</summary>
    public Command RetryCommand { get; }

    /// <summary>Reveals the backup folder.</summary>
    public Command BackupCommand { get; }
}

public sealed record Choice(int? Value, string Label);
public sealed record LanguageChoice(string Code, string Name);
