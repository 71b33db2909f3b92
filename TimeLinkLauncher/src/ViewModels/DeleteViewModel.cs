using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>Delete removes the folder from disk; Remove only forgets it.</summary>
public sealed class DeleteViewModel : ViewModelBase
{
    private readonly BuildItemViewModel build;
    public MainViewModel Main { get; }

    public DeleteViewModel(MainViewModel main, BuildItemViewModel build)
    {
        Main = main;
        this.build = build;
        KeepCommand = new Command(() => Main.Modal = null);
        DeleteCommand = new Command(() => DeleteAsync());
    }

    public string Title => Tr.F("Delete {0}?", build.Version);

    /// <summary>We only remove folders we can see are ours, so an entry we do not trust is Removed instead.</summary>
    private bool GameFolderHere => GameFolder.IsGameFolder(build.Entry.Folder, Main.Platform);

    public string Sub => !GameFolderHere
        ? Tr.T("This takes it off your versions. Its folder is not a timeLink game folder, so it stays on the disk:")
        : build.Entry.Bytes is { } size
            ? Tr.F("This deletes its folder and frees {0}:", Durations.Size(size))
            : Tr.T("This deletes its folder:");

    public string Folder => ShownPath.Of(build.Entry.Folder);
    public string FolderFull => build.Entry.Folder;

    /// <summary>The build Play will start after this one is gone, so deleting the default says so in advance:
    /// the first stable one, as the delete makes it, else the first the registry keeps.</summary>
    private BuildEntry Next => Main.Service.Registry.Builds.Where(b => b.Id != build.Entry.Id).OrderBy(b => UpdatePolicy.ChannelOf(b.Channel, b.Version) != "stable").FirstOrDefault();
    /// <summary>
    /// The note shows only when the build being deleted is the default and another build remains to
    /// take its place.
    /// </summary>
    public bool DefaultNote => build.IsDefault && Next != null;
    public string DefaultText => Next is { } next
        ? Tr.F("It is your default: Play will start {0} instead.", next.Version != null ? Versions.Shown(next.Version) : next.Name)
        : "";

    public Command KeepCommand { get; }
    public Command DeleteCommand { get; }

    private async Task DeleteAsync()
    {
        Main.Modal = null;
        LauncherService service = Main.Service;
        BuildEntry entry = build.Entry;
        bool here = GameFolderHere;

        // Folders are only deleted while the game is closed; a build that is only forgotten needs
        // no such check.
        if (here && Saves.Running(service.Platform).Contains(Saves.timeLink.Display))
        {
            Main.Home.Notice = Tr.F("Close timeLink first: {0} is not deleted while a game runs.", build.Version);
            return;
        }

        try
        {
            if (here)
            {
                // The paths to keep are read before the delete starts, so the player's saves
                // survive the folder removal.
                IReadOnlyList<string> keep = service.KeepOf(entry);
                Main.ShowToast(Tr.F("Deleting {0}…", build.Version));
                Main.Home.Deleting(entry, true);
                try
                {
                    await Task.Run(() => BuildRegistry.DeleteFolder(entry.Folder, service.Platform, keep));
                }
                finally
                {
                    // In finally so the row leaves its deleting state even when the delete throws.
                    Main.Home.Deleting(entry, false);
                }
            }
            // Read before Remove, which may change what IsDefault reports once the entry is gone.
            bool wasDefault = build.IsDefault;
            service.Remove(entry, false);
            if (wasDefault)
            {
                // Play must keep starting a build that is here, so the next stable one is made the default.
                BuildEntry next = service.Registry.Builds.FirstOrDefault(b => UpdatePolicy.ChannelOf(b.Channel, b.Version) == "stable");
                if (next != null) service.SetDefault(next);
            }
            // Space freed is reported only when a folder was really deleted, not when the entry
            // was just forgotten.
            Main.ShowToast(entry.Bytes is { } size && here
                ? Tr.F("Deleted {0}, {1} freed.", build.Version, Durations.Size(size))
                : Tr.F("Deleted {0}.", build.Version));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Main.Home.Notice = Tr.F("{0} could not be deleted: {1}", entry.Folder, ex.Message);
        }
        // Runs after success and after a caught failure alike, so the list always matches the
        // registry.
        Main.Home.Refresh();
    }
}
