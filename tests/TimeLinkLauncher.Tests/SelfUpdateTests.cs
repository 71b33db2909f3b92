/*
 * Tests the launcher's self-update and install code. It checks the tag read from assembly metadata
 * and the self-check line built from it, and the file moves that swap, roll back and recover the
 * launcher on Linux and Windows. It also runs staged scripts through the self-check under a
 * timeout, and drives the installer against in-memory registry and shortcut fakes. Each test works
 * in its own temporary folder, so they need no order among them.
 */
using System.Reflection;

[assembly: AssemblyMetadata(SelfUpdate.TagKey, "v0.2.0")]

namespace TimeLinkLauncher.Tests;

public class SelfUpdateTests
{
    [Fact]
    public void TheSelfCheckLineNamesTheBuildsOwnTag()
    {
        // The test assembly carries the tag from the attribute above, so CheckLine gives
        // "TimeLinkLauncher v0.2.0". OwnTag returns "dev" for the launcher's own assembly here.
        Assert.Equal("TimeLinkLauncher v0.2.0", SelfUpdate.CheckLine(SelfUpdate.OwnTag(typeof(SelfUpdateTests).Assembly)));
        Assert.Equal("dev", SelfUpdate.OwnTag(typeof(SelfUpdate).Assembly));
    }

    [Theory]
    [InlineData(Platform.Linux)]
    [InlineData(Platform.Windows)]
    public void SwapKeepsTheOldLauncherForRollbackAndRecoverPutsItBack(Platform platform)
    {
        // Each file's text is a version, so reading a path shows which build ended up there.
        var current = Path.Combine(Directory.CreateTempSubdirectory().FullName, "timeLinkLauncher");
        File.WriteAllText(current, "v0.1.0");
        File.WriteAllText(SelfUpdate.Staged(current), "v0.2.0");
        // After the swap, the launcher path holds the staged build, the backup holds the old one,
        // and the staged file is gone.
        SelfUpdate.Swap(current, SelfUpdate.Staged(current), platform);
        Assert.Equal(("v0.2.0", "v0.1.0"), (File.ReadAllText(current), File.ReadAllText(SelfUpdate.Backup(current))));
        Assert.False(File.Exists(SelfUpdate.Staged(current)));

        // Rollback puts the backup back and keeps the replaced build beside it as ".rolledback". A
        // second call returns false because no backup is left.
        Assert.True(SelfUpdate.Rollback(current, platform));
        Assert.Equal(("v0.1.0", "v0.2.0"), (File.ReadAllText(current), File.ReadAllText(current + ".rolledback")));
        Assert.False(SelfUpdate.Rollback(current, platform));

        // An update cut short between its moves: the launcher's path is empty, a download half done.
        File.Move(current, SelfUpdate.Backup(current));
        // Recover returns non-null when it repairs something: it moves the backup back to the
        // empty launcher path and deletes the partial download. A second call finds nothing to do
        // and returns null.
        File.WriteAllText(SelfUpdate.Staged(current) + ".part", "v0.");
        Assert.NotNull(SelfUpdate.Recover(current));
        Assert.Equal("v0.1.0", File.ReadAllText(current));
        Assert.False(File.Exists(SelfUpdate.Staged(current) + ".part"));
        Assert.Null(SelfUpdate.Recover(current));
    }

    [Fact]
    public async Task AStagedLauncherPassesItsSelfCheckOnlyWithItsLineAndExitZero()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string Script(string body)
        {
            var path = Path.Combine(dir, Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // The script must be executable so the self-check can start it directly.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }
        // Output on stderr does not fail the check, and the script prints the line only when given
        // --self-check. Asking for v0.3.0 fails, and the right line with exit code 3 also fails.
        var good = Script("echo noise >&2; [ \"$1\" = --self-check ] && echo TimeLinkLauncher v0.2.0");
        var timeout = TimeSpan.FromSeconds(20);
        Assert.True(await SelfUpdate.SelfCheckAsync(good, "v0.2.0", timeout));
        Assert.False(await SelfUpdate.SelfCheckAsync(good, "v0.3.0", timeout));
        Assert.False(await SelfUpdate.SelfCheckAsync(Script("echo TimeLinkLauncher v0.2.0; exit 3"), "v0.2.0", timeout));

        // One that never finishes fails at the timeout and is killed.
        var pid = Path.Combine(dir, "pid");
        // The script writes its PID and then execs sleep, so that PID belongs to the sleeping
        // process. The check is given 1 second.
        Assert.False(await SelfUpdate.SelfCheckAsync(Script($"echo $$ > {pid}; exec sleep 30"), "v0.2.0", TimeSpan.FromSeconds(1)));
        var proc = "/proc/" + File.ReadAllText(pid).Trim();
        // Polls /proc for up to 100 × 50 ms = 5 s to see that the timed-out process was killed and
        // not left running.
        for (var waited = 0; Directory.Exists(proc) && waited < 100; waited++) await Task.Delay(50);
        Assert.False(Directory.Exists(proc));
    }

    sealed class Registry : IUserRegistry
    {
        public readonly Dictionary<string, IReadOnlyDictionary<string, object>> Keys = [];
        public IReadOnlyDictionary<string, object>? Read(string key) => Keys.GetValueOrDefault(key);
        public void Write(string key, IReadOnlyDictionary<string, object> values) => Keys[key] = values;
        public void Delete(string key) => Keys.Remove(key);
    }

    /// <summary>
    /// Records only link → target, which is all the installer test asserts on.
    /// </summary>
    sealed class Links : IShortcutMaker
    {
        public readonly Dictionary<string, string> Made = [];
        public void Make(string link, string target, string? arguments, string icon, string description) => Made[link] = target;
        public void Remove(string link) => Made.Remove(link);
    }

    [Fact]
    public void InstallerInstallsAndUninstallsThroughTheRegistryAndShortcuts()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var source = Path.Combine(dir, "download.exe");
        File.WriteAllBytes(source, new byte[4096]);
        var at = new InstallPlaces(Path.Combine(dir, "Programs", "timeLinkLauncher", "timeLinkLauncher.exe"),
            Path.Combine(dir, "timeLink Launcher.lnk"), Path.Combine(dir, "home"));
        Directory.CreateDirectory(at.Folder);
        // A stale backup from an earlier install, which Install is expected to remove.
        File.WriteAllText(SelfUpdate.Backup(at.Program), "left by an old install");
        var registry = new Registry();
        var links = new Links();

        Assert.Equal(at.Program, Installer.Install(source, "v1.2.0", at, registry, links));
        Assert.Equal(4096, new FileInfo(at.Program).Length);
        Assert.False(File.Exists(SelfUpdate.Backup(at.Program)));
        var entry = registry.Read(Installer.UninstallKey)!;
        // DisplayVersion drops the leading "v", and UninstallString quotes the program path. The
        // 4096-byte file gives an EstimatedSize of 4, which fits a size in kilobytes.
        Assert.Equal(("1.2.0", $"\"{at.Program}\" --uninstall", 4), (entry["DisplayVersion"], entry["UninstallString"], entry["EstimatedSize"]));
        Assert.Equal(at.Program, links.Made[at.StartMenuLink]);
        Assert.True(Installer.IsRegistered(registry));
        // Refresh returns false when the installed version is unchanged and true for a newer one.
        Assert.False(Installer.Refresh(at, "v1.2.0", registry, links));
        Assert.True(Installer.Refresh(at, "v1.3.0", registry, links));

        var keep = Path.Combine(at.Home, "builds");
        Directory.CreateDirectory(keep);
        File.WriteAllText(Path.Combine(at.Home, "settings.json"), "{}");
        // deleteData removes files under Home except the paths passed to keep. The running file
        // lies outside the install folder, so nothing is left Pending.
        var removed = Installer.Uninstall(at, registry, links, deleteData: true, [keep], running: source);
        Assert.False(Installer.IsRegistered(registry));
        Assert.Empty(links.Made);
        Assert.False(Directory.Exists(at.Folder));
        Assert.Null(removed.Pending);
        Assert.Equal([keep], removed.Kept);
        Assert.False(File.Exists(Path.Combine(at.Home, "settings.json")));
        Assert.True(Directory.Exists(keep));
    }
}
