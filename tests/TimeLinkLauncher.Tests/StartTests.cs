namespace TimeLinkLauncher.Tests;

public class StartTests
{
    [Fact]
    public void StartRequestReadsLaunchAndPlayAndSaysWhatIsWrong()
    {
        var launch = StartRequest.Parse(["--launch", "/games/v1"]);
        Assert.Equal((StartKind.Launch, "/games/v1", null), (launch.Kind, launch.Folder, launch.Problem));

        var play = StartRequest.Parse(["--play", "/games/v1", "-psn_0"]);
        Assert.Equal((StartKind.Play, "/games/v1"), (play.Kind, play.Folder));
        Assert.Equal(["-psn_0"], play.Ignored);
        Assert.Equal(StartKind.Launch, play.ForShortcuts(true).Kind);
        Assert.Equal(StartKind.Play, play.ForShortcuts(false).Kind);
        Assert.Equal((StartKind.Window, null), (StartRequest.Parse(["--play"]).ForShortcuts(true).Kind, StartRequest.Parse(["--play"]).Folder));

        var both = StartRequest.Parse(["--launch", "/a", "--play", "/b"]);
        Assert.Equal("--launch and --play go one at a time.", both.ForShortcuts(true).Problem);
        Assert.Equal("--launch needs a game folder.", StartRequest.Parse(["--launch", "--play"]).Problem);
    }

    [Fact]
    public void ACrashIsFoundOnceAndNotAgainOnTheNextStart()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var build = Path.Combine(home, "v1");
        Directory.CreateDirectory(Path.Combine(build, CrashCheck.LogsFolder));
        File.WriteAllText(Path.Combine(build, CrashCheck.LogsFolder, CrashCheck.LogName),
            "started\nCRASH: exception 0xc0000005 (write to 0x0) at timeLink+0x10\n");
        Assert.Null(CrashCheck.Find(build, 0, notBeforeTicks: DateTime.UtcNow.AddMinutes(1).Ticks));

        var settingsPath = Path.Combine(home, "settings.json");
        var settings = LauncherSettings.Load(settingsPath);
        var found = CrashCheck.Find(build, settings.SeenCrashLogs!.GetValueOrDefault(build))!;
        Assert.Equal(ProblemKind.GameCrashed, found.Problem.Kind);
        settings.SeenCrashLogs![build] = found.WriteTicks;
        settings.Save(settingsPath);

        var next = LauncherSettings.Load(settingsPath);
        Assert.Null(CrashCheck.Find(build, next.SeenCrashLogs!.GetValueOrDefault(build)));
    }

    [Fact]
    public void TheInstanceLockRefusesASecondHolderAndAPokeReachesTheFirst()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        using (var first = InstanceLock.TryAcquire(root, Platform.Linux))
        {
            Assert.NotNull(first);
            Assert.Null(InstanceLock.TryAcquire(root, Platform.Linux));
            using var poked = new ManualResetEventSlim();
            using var watch = InstanceLock.Watch(root, poked.Set);
            InstanceLock.Poke(root);
            Assert.True(poked.Wait(TimeSpan.FromSeconds(10)));
        }
        using var again = InstanceLock.TryAcquire(root, Platform.Linux);
        Assert.NotNull(again);
    }
}
