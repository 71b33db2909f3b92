/*
 * Tests of the home page and the build list, each run on a temp launcher home whose builds.json is
 * written directly. Built makes a folder that counts as a built game, Open writes the registry and
 * opens the service with UI posts run inline, and the tests then drive the view models or the
 * registry and check the folders on disk and the saved file.
 */
using TimeLinkLauncher.ViewModels;

namespace TimeLinkLauncher.Tests;

/// <summary>
/// xUnit does not run tests of one collection in parallel; these tests start the game and set the
/// static Ui.Post, as the saves tests do too.
/// </summary>
[Collection("The game runs")]
public class HomeTests
{
    /// <summary>
    /// A build folder holding an empty bin/timeLink and a version file naming the tag; the folder
    /// is created under parent.
    /// </summary>
    internal static string Built(string parent, string tag)
    {
        var folder = Path.Combine(parent, tag);
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        File.WriteAllText(Path.Combine(folder, "bin", "timeLink"), "");
        File.WriteAllText(Path.Combine(folder, "timeLink_version.txt"), "version=" + tag + "\n");
        return folder;
    }

    /// <summary>
    /// Builds are given ids b0, b1 and so on in the order passed; each is on the stable channel and
    /// was updated two days ago.
    /// </summary>
    internal static LauncherService Open(string home, params (string Folder, string Version, bool Default)[] builds)
    {
        var entries = builds.Select((b, i) => new BuildEntry
        {
            Id = "b" + i, Folder = b.Folder, Name = b.Version, Channel = "stable", Version = b.Version,
            Default = b.Default, Updated = DateTimeOffset.UtcNow.AddDays(-2),
        }).ToList();
        // Written in camelCase as a format 1 file, the form the service then reads.
        File.WriteAllText(Path.Combine(home, "builds.json"), System.Text.Json.JsonSerializer.Serialize(
            new { format = 1, builds = entries.Select(e => new { e.Id, e.Folder, e.Name, e.Channel, e.Version, e.Default, e.Updated }) },
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase }));
        // Posts run at once on the calling thread, so view model changes are visible as soon as a
        // call returns.
        Ui.Post = a => a();
        return LauncherService.Open(Platform.Linux, new LauncherHome(home));
    }

    [Fact]
    public void TheHomePageListsTheBuildsOfBuildsJson()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // The second build's folder is never created, so its row must show as not built, while the
        // registry still marks it as the default.
        var service = Open(home, (Built(home, "v0.1.0"), "v0.1.0", false), (Path.Combine(home, "gone"), "v0.0.9", true));

        var rows = new MainViewModel(service, StartRequest.Parse([])).Home.Builds;

        Assert.Equal(["v0.1.0", "v0.0.9"], rows.Select(r => r.Version));
        Assert.Equal([true, false], rows.Select(r => r.IsBuilt));
        Assert.Equal([false, true], rows.Select(r => r.IsDefault));
        Assert.DoesNotContain("not built", rows[0].Meta);
        Assert.Contains("not built", rows[1].Meta);
    }

    [Fact]
    public void DeleteRemovesOnlyTheBuildsFolderAndRefusesOneHoldingAnother()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var outer = Built(home, "v0.1.0");
        var inner = Built(outer, "v0.2.0");
        var service = Open(home, (outer, "v0.1.0", true), (inner, "v0.2.0", false));

        // The outer build's folder contains the inner build, so deleting it throws and the inner
        // folder stays.
        Assert.Throws<IOException>(() => service.Remove(service.Registry.Builds[0], deleteFiles: true));
        Assert.True(Directory.Exists(inner));

        service.Remove(service.Registry.Builds[1], deleteFiles: true);
        Assert.False(Directory.Exists(inner));
        Assert.Equal([outer], service.Registry.Builds.Select(b => b.Folder));
        // Reloading the file shows the removal was saved, not only made in memory.
        Assert.Single(BuildRegistry.Load(Path.Combine(home, "builds.json")).Builds);
    }

    [Fact]
    public void DeleteIsRefusedWhileTheGameRuns()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var folder = Built(home, "v0.1.0");
        var exe = Path.Combine(folder, "bin", "timeLink");
        File.WriteAllText(exe, "#!/bin/sh\nsleep 5\n");
        // The script needs the execute bit before Process.Start can run it as the game.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var main = new MainViewModel(Open(home, (folder, "v0.1.0", true)), StartRequest.Parse([]));

        // The game sleeps for 5 s, long enough for the delete attempt; the finally block kills it
        // whatever the asserts do.
        using var game = System.Diagnostics.Process.Start(GamePlay.StartInfo(folder, Platform.Linux, null, null))!;
        try
        {
            new DeleteViewModel(main, main.Home.Builds[0]).DeleteCommand.Execute(null);
            Assert.StartsWith("Close timeLink first", main.Home.Notice);
            Assert.True(Directory.Exists(folder));
            Assert.Single(main.Service.Registry.Builds);
        }
        finally { game.Kill(entireProcessTree: true); }
    }

    [Fact]
    public void AnUpdateReplacesTheEntryInPlaceKeepingItTheDefault()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var service = Open(home, (Built(home, "v0.1.0"), "v0.1.0", true), (Built(home, "v0.0.9"), "v0.0.9", false));
        var old = service.Registry.Builds[0];
        // Set so the test can check that Replace clears the stored size of the old files.
        old.Bytes = 10;

        var entry = service.Registry.Replace(old.Id, Built(home, "v0.2.0"), "v0.2.0", "stable");

        // Replace updates the existing entry object in place and keeps its position and default
        // flag.
        Assert.Same(old, service.Registry.Builds[0]);
        Assert.Equal(("v0.2.0", true, null), (entry.Version, entry.Default, entry.Bytes));
        Assert.Equal("v0.2.0", entry.Name);

        // A release on the nightly channel never compares with a nightly, and moves to it.
        entry.Channel = Versions.Nightly;
        Assert.Equal("nightly-17-0123abcd", UpdatePolicy.UpdateTo(entry, new Dictionary<string, string> { [Versions.Nightly] = "nightly-17-0123abcd" }));
    }
}
