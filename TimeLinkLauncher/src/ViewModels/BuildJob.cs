using System;
using System.Threading;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

// Building, updating and rebuilding share one job; the kind says which.
public enum JobKind { Build, Update, Rebuild }

public sealed class BuildJob
{
    /// <summary>
    /// Disposed when the build finishes, which is why Stop catches ObjectDisposedException.
    /// </summary>
    public readonly CancellationTokenSource Cancel = new();

    public BuildJob(MainViewModel main, JobKind kind, string channel, string version,
                    BuildEntry? replaces)
    {
        Main = main;
        Kind = kind;
        Channel = channel;
        Version = version;
        Replaces = replaces;
        From = kind == JobKind.Update ? replaces?.Version : null;

        var service = main.Service;
        // A rebuild goes into the same folder.
        InstallDir = kind == JobKind.Rebuild && replaces != null
            ? replaces.Folder
            : LauncherSettings.FolderFor(service.BuildsFolder, version,
                p => service.Registry.FindByFolder(p) is { } other && other.Id != replaces?.Id);
    }

    public MainViewModel Main { get; }
    public LauncherService Service => Main.Service;
    public JobKind Kind { get; }
    public string Channel { get; }
    public string Version { get; }
    public BuildEntry? Replaces { get; }
    /// <summary>
    /// Only an update has a version it comes from; a rebuild keeps the same one. Taken at the
    /// start, since registering the update rewrites the replaced entry's version.
    /// </summary>
    public string? From { get; }
    public string Shown => Versions.Shown(Version);
    public string? ShownFrom => From != null ? Versions.Shown(From) : null;
    public string InstallDir { get; set; }
    public FoundGameFile? Picked { get; set; }
    public Toolchain? Tools { get; set; }
    // Whether this job fetched them (ToolsTime how long it took), or was
    // handed ones already on this computer.
    public bool ToolsDownloaded { get; set; }
    public TimeSpan ToolsTime { get; set; }
    public bool AdvancedOpen { get; set; }
    public FilesStepViewModel? Files { get; set; }
    public SettingsStepViewModel? Settings { get; set; }

    /// <summary>
    /// Not translated; StartText is the shown form.
    /// </summary>
    public string Verb => Kind switch
    {
        JobKind.Update => "Update to ",
        JobKind.Rebuild => "Rebuild ",
        _ => "Build ",
    };
    public string StartText => Tr.F(Kind switch
    {
        JobKind.Update => "Update to {0}",
        JobKind.Rebuild => "Rebuild {0}",
        _ => "Build {0}",
    }, Shown);
    public void Stop()
    {
        try { Cancel.Cancel(); }
        catch (ObjectDisposedException) { /* the build finished as this was clicked */ }
    }
}
