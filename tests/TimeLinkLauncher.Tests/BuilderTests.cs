using System.Diagnostics;
using System.Security.Cryptography;

namespace TimeLinkLauncher.Tests;

public class BuilderTests
{
    /// <summary>Sends a local file as the release server would.</summary>
    sealed class LocalFetcher : IFetcher
    {
        /// <summary>
        /// The url is read as a local path.
        /// </summary>
        public Task<string> GetTextAsync(string url, string accept, CancellationToken cancel) => File.ReadAllTextAsync(url, cancel);

        public async Task DownloadAsync(string url, Stream to, Action<long> progress, CancellationToken cancel)
        {
            await using var from = File.OpenRead(url);
            await from.CopyToAsync(to, cancel);
            // Progress is reported once, with the whole length, after the copy.
            progress(from.Length);
        }
    }

    static readonly string Stubs = Path.Combine(Up(AppContext.BaseDirectory), "stubs", "builder");

    /// <summary>
    /// Walks up from the test output until a directory holds `stubs`.
    /// </summary>
    static string Up(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : Up(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir))!);

    static string Run(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
        // Output is read to the end before waiting, so a full pipe cannot stall the child.
        var said = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return said;
    }

    /// <summary>The stand-in builder packed as a release's AppImage and installed as the launcher installs it, with the sample game files.</summary>
    static async Task<(Toolchain Tools, LauncherHome Home, string Samples)> Installed()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The script prints the packed AppImage's path, which the install then takes.
        var image = Run("bash", Path.Combine(Stubs, "pack.sh"), "v1.2.0", dir);
        var samples = Run("python3", Path.Combine(Stubs, "samples.py"), Path.Combine(dir, "samples"));
        var home = new LauncherHome(Path.Combine(dir, "home"));
        // The real SHA-256 in lowercase hex and the real length, so the install's verification
        // passes.
        var file = new FileRef(image, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(image))), new FileInfo(image).Length);
        var tools = await new Toolchains(home.Toolchains, new LocalFetcher()).InstallAppImageAsync("v1.2.0", file, null, _ => { }, default);
        return (tools, home, samples);
    }

    [Fact]
    public async Task TheBuilderIsInstalledAndBuildsAGameThatIsRegistered()
    {
        var (tools, home, samples) = await Installed();
        Assert.NotNull(new Toolchains(home.Toolchains, new LocalFetcher()).Find("v1.2.0"));

        var game = Path.Combine(home.Root, "games", "v1.2.0");
        var request = new BuildRequest(new BuildSource.Nup(Path.Combine(samples, "good.nup")), game, "de", home.Work);
        var start = MakeGameCommand.For(tools, request, Platform.Linux, home, "/opt/launcher").StartInfo();
        start.Environment["MAKE_GAME_STUB_DELAY"] = "0";
        var progress = new BuildProgress(download: false, shaders: true);
        Assert.Equal(0, await MakeGameRun.RunAsync(start, l => progress.Feed(l), _ => { }));
        Assert.True(progress.Finished);

        // The folder comes from the builder's `@@done` line, not from the requested path.
        var entry = BuildRegistry.Load(home.Builds).Add(progress.Folder!, GameFolder.Version(progress.Folder!)!, null);
        Assert.True(GameFolder.IsBuilt(entry.Folder, Platform.Linux));
        Assert.Equal(("v1.2.0", "de"), (entry.Version, GameFolder.Language(entry.Folder)));
    }

    [Fact]
    public async Task TheCheckRefusesAnIncompleteDump()
    {
        var (tools, home, samples) = await Installed();
        var command = MakeGameCommand.ForCheck(tools, new BuildSource.Nup(Path.Combine(samples, "bad.nup")), Platform.Linux, home, "/opt/launcher", home.Work);
        var check = await MakeGameRun.CheckAsync(command);
        Assert.False(check.Ok);
        Assert.Equal(ProblemKind.IncompleteDump, Problems.FromBuild(check.Text).Kind);
    }

    [Fact]
    public void PlayStartsTheGameInItsFolderWithTheUserFolderUnlessPortable()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        File.WriteAllText(Path.Combine(folder, "bin", "timeLink"), "");
        // With XDG_DATA_HOME set to /data the user folder is /data/timeLink.
        var env = new SaveEnvironment(Platform.Linux, n => n == "XDG_DATA_HOME" ? "/data" : null);

        var start = GamePlay.StartInfo(folder, Platform.Linux, null, GamePlay.UserFolder(env, folder));
        Assert.Equal((Path.Combine(folder, "bin", "timeLink"), folder), (start.FileName, start.WorkingDirectory));
        Assert.Equal(["--user", "/data/timeLink"], start.ArgumentList);

        // A stamp with builder_local=1 makes the game portable, so no user folder is passed.
        File.WriteAllText(Path.Combine(folder, GameFolder.StampName), "builder_local=1\n");
        Assert.Null(GamePlay.UserFolder(env, folder));
    }

    [Fact]
    public void DeleteTreeRemovesReadOnlyFilesButNeverWhatALinkPointsTo()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var outside = Directory.CreateDirectory(Path.Combine(dir, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "");
        var tree = Directory.CreateDirectory(Path.Combine(dir, "tree", "sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(tree, "sub", "locked.txt"), "");
        File.SetAttributes(Path.Combine(tree, "sub", "locked.txt"), FileAttributes.ReadOnly);
        // The link points outside the tree; keep.txt surviving shows DeleteTree removes the link
        // without following it.
        Directory.CreateSymbolicLink(Path.Combine(tree, "link"), outside);

        Toolchains.DeleteTree(tree);
        Assert.False(Directory.Exists(tree));
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
    }
}
