/*
 * Checks that a saved build list loads back with channels taken from the version tags, and that an
 * unreadable file loads as an empty list with a problem set and the bad file renamed to ".broken".
 */
namespace TimeLinkLauncher.Tests;

public class RegistryTests
{
    [Fact]
    public void SavedBuildsLoadBackAndABrokenFileIsSetAside()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "builds.json");
        var registry = BuildRegistry.Load(path);
        Assert.False(registry.Existed);
        registry.Add(Path.Combine(dir, "v0.1.0"), "v0.1.0", null);
        // No channel is given, so the channel comes from the tag: a plain version gives stable and
        // "-rc.1" gives rc.
        registry.Add(Path.Combine(dir, "v0.2.0-rc.1"), "v0.2.0-rc.1", null, makeDefault: true);
        registry.Save();

        var again = BuildRegistry.Load(path);
        Assert.Null(again.Problem);
        Assert.Equal(["stable", "rc"], again.Builds.Select(b => b.Channel));
        Assert.Equal("v0.2.0-rc.1", again.Default!.Version);

        File.WriteAllText(path, "{ not json");
        var broken = BuildRegistry.Load(path);
        Assert.NotNull(broken.Problem);
        Assert.Empty(broken.Builds);
        // The broken file is set aside, so the next save will not overwrite it.
        Assert.True(File.Exists(path + ".broken"));
    }
}
