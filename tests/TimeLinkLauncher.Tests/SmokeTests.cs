/*
 * Builds outer/inner/src with a marker file in both outer and inner, and names outer as the
 * option. The key is the nearest marked folder, inner, and the root is the marked ancestor whose
 * name matches the option, outer.
 */
using TimeLinkLauncher.Interfaces;

namespace TimeLinkLauncher.Tests;

public class SmokeTests
{
    [Fact]
    public void TheOptionPicksAnEnclosingWorkspaceAndTheResolverFindsTheSame()
    {
        var outer = Directory.CreateTempSubdirectory().FullName;
        var inner = Directory.CreateDirectory(Path.Combine(outer, "inner")).FullName;
        var dir = Directory.CreateDirectory(Path.Combine(inner, "src")).FullName;
        File.WriteAllText(Path.Combine(outer, InterfaceDetector.Marker), "");
        File.WriteAllText(Path.Combine(inner, InterfaceDetector.Marker), "");
        var opt = Path.GetFileName(outer);

        var (key, root) = InterfaceDetector.DetectProjectKeyWithOption(dir, opt);
        Assert.Equal(inner, key);
        Assert.Equal(outer, root);
        // Ancestors holding the key are listed nearest first.
        Assert.Equal([inner, outer], InterfaceDetector.FindAllAncestorsForKey(key!).Select(a => a.Root));
        Assert.Equal(outer, InterfaceDetector.GetProjectDirForKeyWithOption(key!, dir, opt));
        // An option that names no marked ancestor gives a null key.
        Assert.Null(InterfaceDetector.DetectProjectKeyWithOption(dir, "elsewhere").Key);
    }
}
