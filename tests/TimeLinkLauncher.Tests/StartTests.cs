/*
 * Tests how start arguments are parsed, that a play start shows a new game crash only once, and
 * that the instance lock lets one holder in and passes a poke to it. The crash test depends on
 * timing: a one-second wait must outlast the game script's half-second run.
 */
using TimeLinkLauncher.ViewModels;

namespace TimeLinkLauncher.Tests;

[Collection("The game runs")]
public class StartTests
{
    [Fact]
    public void StartRequestReadsLaunchAndPlayAndSaysWhatIsWrong()
    {
        var launch = StartRequest.Parse(["--launch", "/games/v1"]);
        // A valid --launch with its folder leaves Problem null.
        Assert.Equal((StartKind.Launch, "/games/v1", null), (launch.Kind, launch.Folder, launch.Problem));

        var play = StartRequest.Parse(["--play", "/games/v1", "-psn_0"]);
        Assert.Equal((StartKind.Play, "/games/v1"), (play.Kind, play.Folder));
        // Arguments after the folder that are not understood are kept in Ignored, not reported.
        Assert.Equal(["-psn_0"], play.Ignored);
        // With true, ForShortcuts turns a play start into a launch; with false it stays a play.
        Assert.Equal(StartKind.Launch, play.ForShortcuts(true).Kind);
        Assert.Equal(StartKind.Play, play.ForShortcuts(false).Kind);
        // --play with no folder has a null Folder and, with true, becomes a plain window start.
        Assert.Equal((StartKind.Window, null), (StartRequest.Parse(["--play"]).ForShortcuts(true).Kind, StartRequest.Parse(["--play"]).Folder));

        var both = StartRequest.Parse(["--launch", "/a", "--play", "/b"]);
        // Giving both flags is reported through ForShortcuts, not through Parse alone.
        Assert.Equal("--launch and --play go one at a time.", both.ForShortcuts(true).Problem);
        // A flag right after --launch does not count as its folder.
        Assert.Equal("--launch needs a game folder.", StartRequest.Parse(["--launch", "--play"]).Problem);
    }

    [Fact]
    public void APlayStartShowsANewCrashOnceBeforeTheGameStartsAgain()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var build = Path.Combine(home, "v1");
        Directory.CreateDirectory(Path.Combine(build, CrashCheck.LogsFolder));
        Directory.CreateDirectory(Path.Combine(build, "bin"));
        // The game stays a moment, running while the launcher that started it goes on.
        File.WriteAllText(Path.Combine(build, "bin", "timeLink"), "#!/bin/sh\nsleep 0.5\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(build, "bin", "timeLink"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(build, CrashCheck.LogsFolder, CrashCheck.LogName),
            "started\nCRASH: exception 0xc0000005 (write to 0x0) at timeLink+0x10\n");
        // A cutoff one minute in the future makes the logged crash too old to count, so Find
        // returns null.
        Assert.Null(CrashCheck.Find(build, 0, notBeforeTicks: DateTime.UtcNow.AddMinutes(1).Ticks));
        Ui.Post = a => a();
        LauncherService Open()
        {
            var service = LauncherService.Open(Platform.Linux, new LauncherHome(home));
            // Resolves only XDG_DATA_HOME, to the test home, and every other variable to null.
            service.SaveEnv = new SaveEnvironment(Platform.Linux, n => n == "XDG_DATA_HOME" ? home : null);
            return service;
        }
        var first = Open();
        first.Ensure(build);
        // Moves the crash cutoff one minute back so the crash in the log is new.
        first.Settings.CrashChecksSince = DateTime.UtcNow.AddMinutes(-1).Ticks;
        var play = StartRequest.Parse(["--play", build]);

        var page = Assert.IsType<ProblemPageViewModel>(new MainViewModel(first, play).Page);
        Assert.Equal(ProblemKind.GameCrashed, page.Problem.Kind);
        // Waits 1.5 s, longer than the script's 0.5 s run. A freshly opened service then goes to
        // Home, because the crash has already been shown.
        Thread.Sleep(1500);
        Assert.IsType<HomeViewModel>(new MainViewModel(Open(), play).Page);
    }

    [Fact]
    public void TheInstanceLockRefusesASecondHolderAndAPokeReachesTheFirst()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // TryAcquire returns a lock to dispose, or null while another holder has it.
        using (var first = InstanceLock.TryAcquire(root, Platform.Linux))
        {
            Assert.NotNull(first);
            Assert.Null(InstanceLock.TryAcquire(root, Platform.Linux));
            using var poked = new ManualResetEventSlim();
            // Watch calls the callback when Poke is sent; the test allows up to 10 s for it.
            using var watch = InstanceLock.Watch(root, poked.Set);
            InstanceLock.Poke(root);
            Assert.True(poked.Wait(TimeSpan.FromSeconds(10)));
        }
        // Once the first lock is disposed, the lock can be taken again.
        using var again = InstanceLock.TryAcquire(root, Platform.Linux);
        Assert.NotNull(again);
    }
}
