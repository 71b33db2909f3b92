namespace TimeLinkLauncher;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TimeLinkLauncher.Core;
using TimeLinkLauncher.ViewModels;

/// <summary>
/// The whole launcher's state and its actions, opened from its home folder. It is deliberately
/// not a UI type: opening it, the build list and the check for updates all run here, so the
/// parts distributed to people can be exercised without ever showing a window.
/// </summary>
public sealed class LauncherService
{
    public Platform Platform { get; }
    public LauncherHome Home { get; }
    public BuildRegistry Registry { get; private set; }
    public LauncherSettings Settings { get; private set; }

    /// <summary>The newest release per channel, gathered from the releases. Empty until a check runs.</summary>
    private readonly Dictionary<string, string> newest = [];
    public IReadOnlyDictionary<string, string> Newest => newest;

    public IFetcher Fetcher { get; }
    public Releases Releases { get; }

    /// <summary>The same product's own releases, for discovering a launcher update.</summary>
    public Releases LauncherReleases { get; }
    public Toolchains Tools { get; }

    /// <summary>Our own newest release when it is newer than this one, else null.</summary>
    public ReleaseInfo? LauncherUpdate { get; private set; }

    /// <summary>
    /// The channel to ask about for our own update: last used, else what the tag says, else stable.
    /// </summary>
    public string LauncherChannel => SelfUpdate.ChannelOf(OwnTag, Settings.LauncherChannel);

    /// <summary>The suggested channel for a new build: last used, else the launcher's own.</summary>
    public string DefaultChannel => Settings.BuildChannel(OwnTag);

    /// <summary>Where the game's saves and settings are found on this machine.</summary>
    public SaveEnvironment SaveEnv { get; set; }

    /// <summary>The graphics hardware vendors found on this machine.</summary>
    public IReadOnlyList<string> Gpus { get; set; }

    /// <summary>Whether a release check has finished.</summary>
    public bool Checked { get; set; }

    /// <summary>Our own version tag, from the assembly version.</summary>
    public string OwnTag { get; } = SelfUpdate.OwnTag();

    private LauncherService(Platform platform, LauncherHome home)
    {
        Platform = platform;
        Home = home;

        Registry = BuildRegistry.Load(home.Builds);
        Settings = LauncherSettings.Load(home.Settings);
        Fetcher = Slow(new HttpFetcher(timeout: TimeSpan.FromSeconds(60)));

        Tools = new Toolchains(home.Toolchains, Fetcher);
        // Release checks use a shorter timeout than downloads, which go through Fetcher with 60
        // seconds, so an unresponsive release server does not hold up the list for long.
        IFetcher fetcher = Slow(new HttpFetcher(timeout: TimeSpan.FromSeconds(20)));
        IReadOnlyList<ReleaseKey> keys = ReleaseKeys.Current();
        Releases = new Releases(fetcher, platform, keys, product: Product.TimeLink);

        // The launcher's own releases carry the launcher file, not the game.
        LauncherReleases = new Releases(fetcher, platform, keys, product: Product.Launcher);

        // The machine's save locations are read once and then adjusted: a portable launcher points
        // backups and the user folder at its own home, and a normal one sets them to null.
        SaveEnv = SaveEnvironment.Current() with
        {
            Platform = platform,
            BackupFolder = home.Portable ? home.PortableSaveBackups : null,
            // A portable launcher keeps the game's user folder beside itself; a normal one keeps
            // the game's own place.
            UserFolder = home.Portable ? home.PortableUser : null
        };

        // The graphics hardware, for telling a Vulkan problem from an ordinary one. Read once,
        // at the start, the same as everything else about this machine.
        Gpus = SystemInfo.GpuVendors(platform);
    }

    private static IFetcher Slow(IFetcher fetcher) => fetcher;

    /// <summary>Open from wherever the launcher is, the normal case.</summary>
    public static LauncherService Open() => Open(Platforms.Current, Program.Home);

    /// <summary>
    /// Open against an explicit platform and home, for an automated check that must neither
    /// look at the running system nor touch its files.
    /// </summary>
    public static LauncherService Open(Platform platform, LauncherHome? at)
    {
        // An explicit home is used as is; only when none is given is it worked out from the
        // platform.
        LauncherHome home = at ?? LauncherHome.Resolve(platform);
        Directory.CreateDirectory(home.Root);
        return new LauncherService(platform, home);
    }

    /// <summary>Where this launcher is, for relaunching after it updates itself.</summary>
    public static string? LauncherPath => SelfUpdate.StartPath();

    public void SaveSettings() => Settings.Save(Home.Settings);

    /// <summary>Where the places are kept: a portable launcher keeps all of it with itself.</summary>
    public string BuildsFolder =>
        // A portable launcher with nothing chosen keeps its builds next to itself, however it
        // was started: it is copied whole, so an empty folder box must not quietly send a new
        // build somewhere else. A folder chosen in the box still wins either way.
        string.IsNullOrWhiteSpace(Settings.BuildsFolder) && Home.Portable
            ? Home.PortableBuilds
            : Settings.BuildsFolderOrDefault();

    /// <summary>
    /// The folder that keeps downloads and unpacking for a build in progress: the one chosen in
    /// the settings, else the home's own.
    /// </summary>
    public string Work =>
        !string.IsNullOrWhiteSpace(Settings.Work) ? Settings.Work : Home.Work;

    /// <summary>The build at a folder, registering a folder this launcher has not seen.</summary>
    public BuildEntry Ensure(string folder)
    {
        // Made absolute before the lookup, so the same folder reached by a relative path finds its
        // existing entry instead of being added twice.
        string full = Path.GetFullPath(folder);
        BuildEntry? mine = Registry.FindByFolder(full);
        if (mine != null)
        {
            return mine;
        }
        string version = GameFolder.Version(full);
        // The track is derived from the version read from the folder itself, not from any channel
        // the user picked.
        BuildEntry added = Registry.Add(full, version, Versions.TrackOf(version));
        Registry.Save();
        return added;
    }

    /// <summary>Whether the game is fully assembled in a folder.</summary>
    public bool IsBuilt(BuildEntry b) => GameFolder.IsBuilt(b.Folder, Platform);

    /// <summary>
    /// The newest release of every channel, and, for a portable launcher, whether the launcher
    /// itself is behind its channel.
    /// </summary>
    public async Task<bool> CheckReleasesAsync(CancellationToken cancel = default)
    {
        // Every channel, in one pass, so their requests are paced together. A channel that did
        // not answer keeps what it had.
        bool any = false;
        foreach ((string channel, ReleaseInfo? info) in await Releases.ChannelsAsync(Versions.Channels, cancel))
        {
            // A channel that gave no answer is skipped rather than cleared, so a failed request
            // never erases a newest version that an earlier check found; the result is true only
            // when at least one channel answered.
            if (info is not null)
            {
                newest[channel] = info.Version;
                any = true;
            }
        }

        // Whether the launcher itself is behind, asked on its own channel. Only a launcher
        // started from its own file is asked at all.
        LauncherUpdate = null;
        // A launcher with no file of its own, started some other way, cannot replace itself, so it
        // is not even asked; LauncherUpdate stays null, and UpdateLauncherAsync then refuses with
        // "There is no launcher update."
        if (Program.Layout.File is not null)
        {
            ReleaseInfo? own = await LauncherReleases.ChannelAsync(LauncherChannel, cancel);
            // A release is only offered when SelfUpdate.UpdateTo accepts it for this tag,
            // platform, channel and update key; merely finding a release on the channel is not
            // enough.
            if (own is not null
                && SelfUpdate.UpdateTo(OwnTag, own, Platform, LauncherChannel, Program.Layout.UpdateKey) is not null)
            {
                LauncherUpdate = own;
            }
        }

        // Set even when nothing answered, since the check did run; callers tell success apart by
        // the returned flag.
        Checked = true;
        return any;
    }

    /// <summary>
    /// Download the newer launcher and put it in place of this one, then start it. Nothing is
    /// done to this launcher if the new one cannot be downloaded or does not start.
    /// </summary>
    public async Task UpdateLauncherAsync(Action<double>? progress = null, CancellationToken cancel = default,
        Action<string>? step = null)
    {
        // Both preconditions are checked before any download, so a call with nothing to install or
        // no file to replace fails without touching the disk.
        ReleaseInfo release = LauncherUpdate ?? throw new InvalidOperationException("There is no launcher update.");
        LauncherLayout layout = Program.Layout;
        string current = layout.File ??
                         throw new InvalidOperationException(
                             "This launcher was not started from its own file, so it cannot replace itself."
                         );
        // A release may offer several launcher files, one per kind of install; only the one
        // matching this layout's update key can replace this file, so a release without it is
        // refused before anything is downloaded.
        if (!release.Launcher.TryGetValue(layout.UpdateKey, out FileRef? file))
        {
            throw new InvalidDataException(Versions.Shown(release.Version) + " has no launcher of this kind (" +
                                           layout.UpdateKey + ").");
        }

        // The portable file is wrapped: it must be found inside the downloaded zip by name.
        string? entry = layout.UpdateKey == ReleaseManifest.WindowsPortable
            ? "timeLinkLauncher.exe"
            : null;

        // Downloaded and checked somewhere that is not where the launcher runs from: while the
        // new one is being put in place and started, both exist, so the target must stay whole.
        string staged = await SelfUpdate.DownloadAsync(Fetcher, file, current, progress, cancel, entry);
        try
        {
            step?.Invoke(Tr.T("Checking that the new launcher starts…"));
            // The file that will run is checked on this PC before anything is replaced.
            if (!await SelfUpdate.SelfCheckAsync(staged, release.Version, TimeSpan.FromSeconds(60)))
            {
                throw new InvalidDataException(Tr.F("The new launcher ({0}) did not start on this PC, so it was not put in place.",
                    release.Version));
            }

            step?.Invoke(Tr.T("Putting the new launcher in place…"));
            SelfUpdate.Swap(current, staged, Platform);
        }
        finally
        {
            // Whatever succeeded, the staged copy is no longer needed.
            File.Delete(staged);
        }

        // The files are in place, so the window may close. The new launcher is started normally.
        step?.Invoke(Tr.T("Starting the new launcher…"));
        // The lock is released before the new launcher starts, so the new process can take it for
        // itself; holding it here would make the new one see another launcher still running.
        Program.ReleaseLock();
        ProcessStartInfo run = new(current)
        {
            UseShellExecute = false
        };
        // The process handle is disposed at once: the new launcher is not waited on or watched, it
        // simply runs on its own once started.
        using (Process.Start(run))
        {
        }
    }

    /// <summary>
    /// The release a build would move to, or null. The statement is Core's; the newest line per
    /// channel is held here and handed in.
    /// </summary>
    public string? UpdateFor(BuildEntry b) => UpdatePolicy.UpdateTo(b, newest);

    /// <summary>The newest release on a channel, or null.</summary>
    public string? NewestOf(string channel) => newest.TryGetValue(channel, out string? v) ? v : null;

    /// <summary>Put a release in the per-channel record, for a release taken another way.</summary>
    public void SetNewest(string channel, string tag) => newest[channel] = tag;

    /// <summary>
    /// Start the game of a build, after gathering saves and carrying the shared settings.
    /// </summary>
    public string? Play(BuildEntry b) => PlayFolder(b.Folder);

    /// <summary>
    /// Start the game at a folder, the same as the build list's Play and for the same reason:
    /// every start comes through here. What was said about saves and settings is returned.
    /// </summary>
    public string? PlayFolder(string folder)
    {
        // Before starting, so the game opens on this machine's saves, not a stale set.
        string? saidSaves = GatherSaid(GatherSaves());
        // Null when the game uses its own place rather than a separate user folder; then no folder
        // is created and the game is started with no saves folder.
        string? saves = GamePlay.UserFolder(SaveEnv, folder);
        if (saves != null)
        {
            try
            {
                Directory.CreateDirectory(saves);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Could not create the saves folder: play anyway, with whatever was gathered.
            }
        }

        // The shared game settings are carried into this folder before it starts.
        string? saidSettings = CarrySettings(folder);
        if (saidSettings is not null)
        {
            // Both messages are joined with a space so the caller can show a single line, for
            // example a gathering note followed by the settings note.
            saidSaves = saidSaves is null ? saidSettings : saidSaves + " " + saidSettings;
        }

        using Process? _ = Process.Start(GamePlay.StartInfo(folder, Platform, null, saves));
        return saidSaves;
    }

    /// <summary>
    /// The user's game settings carried between this build and the other versions. Says so when
    /// anything was carried, else null.
    /// </summary>
    public string? CarrySettings(string folder)
    {
        try
        {
            // Any non-null result from Fill counts as something carried; a null means nothing
            // changed and nothing is said.
            return SettingsCarry.Fill(folder, SaveEnv.TimeLinkUser, BuildFolders()) is not null
                ? Tr.T("Your game settings from your other versions now apply to this one too.")
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The settings could not be carried: the game still starts.
            return null;
        }
    }

    /// <summary>
    /// The file holding this folder's game settings: the one its game actually uses, the
    /// shared one when that is what is in effect, else the copy in the folder itself.
    /// </summary>
    public string OptionsFileOf(string folder)
    {
        string? user = GamePlay.UserFolder(SaveEnv, folder);
        // The user folder's file wins only when it already exists; otherwise the copy inside the
        // build folder is the one reported, even if that file does not exist yet either.
        return user != null && File.Exists(Path.Combine(user, SettingsCarry.FileName))
            ? Path.Combine(user, SettingsCarry.FileName)
            : Path.Combine(folder, SettingsCarry.FileName);
    }

    /// <summary>Every folder that could hold a build: the builds folder's games, the registered ones.</summary>
    private IReadOnlyList<string> BuildFolders()
    {
        IEnumerable<string> onDisk;
        try
        {
            onDisk = Directory.Exists(BuildsFolder)
                ? Directory.EnumerateDirectories(BuildsFolder).Where(d => GameFolder.IsGameFolder(d, Platform)).ToList()
                : Enumerable.Empty<string>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            onDisk = Enumerable.Empty<string>();
        }

        // Registered folders come first and the same folder may appear more than once; duplicates
        // are left in the list as they are.
        IEnumerable<string> folders = Registry.Builds.Select(b => b.Folder).Concat(onDisk);

        // A launcher that is not portable also counts the default builds folder.
        return Home.Portable
            ? folders.ToList()
            : folders.Append(LauncherSettings.DefaultBuildsFolder(SaveEnv.Getenv)).ToList();
    }

    /// <summary>What gathering said, for saying once: the progress and the failure both say it.</summary>
    public static string? GatherSaid((SaveGathered? Gathered, string? Failure) g) => g switch
    {
        { Gathered: not null } => SaveText.Gathered(g.Gathered),
        { Failure: { } failure } => Tr.F("Your saves were not brought together: {0}", failure),
        _ => null
    };

    /// <summary>
    /// Bring together every game's saves, on Windows only; elsewhere nothing is gathered.
    /// The failure, when gathering could not be carried out at all, is returned instead.
    /// </summary>
    public (SaveGathered? Gathered, string? Failure) GatherSaves()
    {
        // Off Windows both parts are null, which GatherSaid turns into null, so nothing is said at
        // all.
        if (Platform != Platform.Windows)
        {
            return (null, null);
        }

        try
        {
            // A game built earlier kept its saves wherever it was started from, so they are
            // looked for in the build folders too.
            return (Saves.Gather(SaveEnv, Saves.OldUserFolders(SaveEnv, BuildFolders())), null);
        }
        catch (Exception e) when (e is SaveFailure or IOException or UnauthorizedAccessException)
        {
            // Could not complete: the game still starts, against whatever folder was already in
            // place. Said, because otherwise it looks like saves that went missing.
            return (null, e.Message);
        }
    }

    /// <summary>Make this the default, written straight away so a double-click opens it.</summary>
    public void SetDefault(BuildEntry b)
    {
        Registry.SetDefault(b.Id);
        Registry.Save();
    }

    /// <summary>Every folder that stays when one build is removed: the rest and the launcher.</summary>
    public IReadOnlyList<string> KeepOf(BuildEntry b)
        => Registry.Builds.Where(x => x.Id != b.Id).Select(x => x.Folder).Append(Home.Root).ToList();

    /// <summary>
    /// Remove a build from the list, and from the disk only when asked; the other builds and the
    /// launcher itself are kept.
    /// </summary>
    public void Remove(BuildEntry b, bool deleteFiles)
    {
        if (deleteFiles)
        {
            // Keep lists every other build's folder and the launcher's home, so deleting this
            // build's folder can never reach into a folder that must survive.
            BuildRegistry.DeleteFolder(b.Folder, Platform, KeepOf(b));
        }

        Registry.Remove(b.Id);
        Registry.Save();
        // Pruned after the registry is saved without this build, so a toolchain used only by the
        // removed build is no longer counted as needed.
        PruneTools();
    }

    /// <summary>
    /// Take away a toolchain version no build relies on any longer, so removing builds gives the
    /// disk back. A prune that cannot finish is left for the next one.
    /// </summary>
    public void PruneTools()
    {
        try
        {
            // Builds with no known version are dropped by OfType, so they hold no toolchain; only
            // versions of builds still in the registry keep theirs.
            Tools.Prune(Registry.Builds.Select(x => x.Version).OfType<string>());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A folder still in use, probably by the game itself. Not removing it is harmless.
        }
    }

    /// <summary>
    /// Work out the size of every folder that is not known yet, off the main thread, and say so
    /// once done, so a build list can be shown without walking its folders. Folders already
    /// measured are not measured again.
    /// </summary>
    public void Measure(Action done)
    {
        // The folder is copied into the tuple here, on the calling thread, so the background work
        // never reads a BuildEntry that the main thread might be changing. Builds whose folder is
        // gone are skipped and keep a null size.
        List<(BuildEntry Build, string Folder)> todo = Registry.Builds
            .Where(b => b.Bytes is null && Directory.Exists(b.Folder))
            .Select(b => (b, b.Folder))
            .ToList();
        // Nothing is started and done is never called when every size is already known, so a
        // caller must not wait on done for its list to appear.
        if (todo.Count == 0)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            // Sized away from the main thread, each folder on its own.
            List<(BuildEntry Build, long Bytes)> sizes = todo
                .Select(t => (t.Build, Bytes: Disk.FolderBytes(t.Folder)))
                .ToList();

            // Applied on the main thread, where the list is saved.
            Ui.Post(() =>
            {
                // Sizes are written onto the entries only inside the posted callback, on the main
                // thread, so the registry is never changed from two threads at once.
                foreach ((BuildEntry build, long bytes) in sizes)
                {
                    build.Bytes = bytes;
                }

                try
                {
                    // A failed save keeps the sizes in memory for this session; they are measured
                    // again next time because the saved list still has them as unknown.
                    Registry.Save();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Remembered again on the next measure, if writing it is possible then.
                }

                // Called whether or not the save succeeded, so the list is refreshed with the new
                // sizes either way.
                done();
            });
        });
    }

    /// <summary>
    /// The saves of the shared profile, or empty when there is none.
    /// </summary>
    public IReadOnlyList<SaveSlot> SaveSlots()
    {
        SaveSet shared = Saves.Shared(SaveEnv);
        return shared.Found ? Saves.Describe(shared.Profiles[0].Path) : Array.Empty<SaveSlot>();
    }
}
