/*
 * Shows the successful end of the build wizard as step 3, marked finished so the phase strip fills
 * all three dots. The constructor writes launcher shortcuts right away, and they are written again
 * whenever the desktop or menu toggle changes; both toggles start on. Play starts the build
 * through the service and returns home. The default tick moves Play now to this build or to
 * another one.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>
/// Step 3 on a good ending: the version is shown, and the things you can do next are on it.
/// </summary>
public sealed class ReadyViewModel : ViewModelBase, IWizardPage
{
    public MainViewModel Main { get; }
    public BuildEntry Entry { get; }
    public JobKind Kind { get; }

    /// <summary>The version an update moved it off, where the kind is Update.</summary>
    public string? From { get; }

    public TimeSpan Took { get; }

    /// <summary>Set when the build finished but something after it could not.</summary>
    public string? Problem { get; }

    public ReadyViewModel(
        MainViewModel main,
        BuildEntry entry,
        JobKind kind,
        string? from,
        TimeSpan took,
        string? problem)
    {
        Main = main;
        Entry = entry;
        Kind = kind;
        From = from;
        Took = took;
        Problem = problem;

        PlayCommand = new Command(() =>
        {
            try
            {
                // Play returns a warning text or null. A warning becomes the home notice after
                // ShowHome. A start failure of one of the caught kinds leaves this page showing,
                // with a toast.
                var warned = Main.Service.Play(Entry);
                Main.ShowHome();
                if (warned is not null) Main.Home.Notice = warned;
                Main.ShowToast(Tr.F("Starting timeLink, {0}…", Version));
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                or IOException or InvalidOperationException)
            {
                Main.ShowToast(Tr.F("{0} could not start: {1}", Version, ex.Message));
            }
        });
        FolderCommand = new Command(() => Main.Host?.Open(Entry.Folder));
        HomeCommand = new Command(Main.ShowHome);

        WriteShortcuts();
    }

    public int Step => 3;
    public bool Finished => true;

    public string Version => Entry.Version ?? Entry.Name;
    public string Heading => Tr.F("{0} is ready", Version);
    /// <summary>
    /// Minutes are rounded with Math.Round's default to-even rule, so 2.5 becomes 2, and never go
    /// below 1, so a 20-second build reads 1 min. The update wording is used only for an Update
    /// whose old version is known.
    /// </summary>
    public string Sub => Kind == JobKind.Update && From != null
        ? Tr.F("Updated from {0} in {1} min, in {2}.", From,
            Math.Max(1, (int)Math.Round(Took.TotalMinutes)), ShownPath.Of(Entry.Folder))
        : Tr.F("Built in {0} min, in {1}.", Math.Max(1, (int)Math.Round(Took.TotalMinutes)),
            ShownPath.Of(Entry.Folder));

    public bool HasProblem => Problem != null;

    public string MenuLabel => Main.Linux
        ? Tr.T("Applications menu entry") : Tr.T("Start menu entry");
    /// <summary>
    /// With a single build there is no other build to hand the default to, so the tick is hidden.
    /// </summary>
    public bool ShowDefaultTick => Main.Service.Registry.Builds.Count > 1;

    private bool desktop = true;

    public bool Desktop
    {
        get => desktop;
        set { if (Set(ref desktop, value)) WriteShortcuts(); }
    }

    private bool menu = true;
    public bool Menu
    {
        get => menu;
        set { if (Set(ref menu, value)) WriteShortcuts(); }
    }

    public bool IsDefault
    {
        get => Entry.Default;
        set
        {
            if (value)
            {
                Main.Service.SetDefault(Entry);
                Main.ShowToast(Tr.F("Play now starts {0}.", Version));
            }
            else if (Main.Service.Registry.Builds.FirstOrDefault(
                b => b.Id != Entry.Id) is { } other)
            {
                Main.Service.SetDefault(other);
                Main.ShowToast(Tr.F("Play now starts {0}.", other.Version ?? other.Name));
            }
            // Raised in every case, even when clearing the tick found no other build and nothing
            // changed, so the view rereads Entry.Default.
            Raise(nameof(IsDefault));
        }
    }

    private void WriteShortcuts()
    {
        if (Main.Host == null) return;
        try
        {
            // Both flags are passed on each call, so unticking one rewrites with that shortcut
            // off. Failures become a toast instead of escaping the constructor or setter.
            if (Main.Linux) Shortcuts.WriteLinux(LauncherService.LauncherPath, null,
                desktop, menu);
            else WindowsShortcuts.Write(LauncherService.LauncherPath, desktop, menu);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or Win32Exception or InvalidOperationException)
        {
            Main.ShowToast(Tr.F("The shortcuts could not be made: {0}", ex.Message));
        }
    }

    public Command PlayCommand { get; }
    public Command FolderCommand { get; }
    public Command HomeCommand { get; }
}
