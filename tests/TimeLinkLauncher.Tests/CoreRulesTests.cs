/*
 * Unit tests for the launcher's pure rules, each feeding literal input to one component and
 * asserting on what comes back: settings load, save and migration, signed checksum lists, release
 * lists, the tools lock, build progress and its time forecast, problem detection, and the Linux
 * menu entry. Most tests write only to fresh temp folders and get environment values from lambdas,
 * so the process environment is never touched.
 */
using System.Security.Cryptography;
using System.Text;

namespace TimeLinkLauncher.Tests;

public class CoreRulesTests
{
    [Fact]
    public void SettingsSaveAndLoadBackAndOldFormatsAreMigrated()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        // A settings file that does not exist yet loads as defaults, with update checks on.
        Assert.True(LauncherSettings.Load(path).CheckUpdates);
        var settings = new LauncherSettings
        {
            Nup = "/games/a.nup", UiLanguage = "fr_CA.UTF-8", DefaultChannel = "rc", LauncherChannel = "beta",
            BuildWorkers = 0, MemoryGb = 12, Dlss = true, Fsr = true, FsrLinuxNotice = true, CheckUpdates = false,
        };
        // Set through the collection that the new settings object already holds, so the dictionary
        // exists without being assigned.
        settings.SeenCrashLogs!["/games/v1"] = 42;
        settings.Save(path);

        var back = LauncherSettings.Load(path);
        // The locale "fr_CA.UTF-8" comes back as the tag "fr-CA", with its encoding suffix dropped
        // and the underscore turned into a hyphen.
        Assert.Equal(("/games/a.nup", "fr-CA", "rc", 12), (back.Nup, back.UiLanguage, back.DefaultChannel, back.MemoryGb));
        // The saved "beta" launcher channel does not survive the round trip.
        Assert.Null(back.LauncherChannel);
        // A worker count of 0 loads back as null, not as zero.
        Assert.Null(back.BuildWorkers);
        // DLSS and FSR were both saved as on, and only FSR stays on after loading.
        Assert.Equal((false, true, false), (back.Dlss, back.Fsr, back.CheckUpdates));
        Assert.Equal(42, back.SeenCrashLogs!["/games/v1"]);

        // A format 1 file: the loader raises it to the current format, drops its "stable" default
        // channel to null and keeps its .nup path.
        File.WriteAllText(path, """{ "format": 1, "defaultChannel": "stable", "nup": "/old.nup" }""");
        var old = LauncherSettings.Load(path);
        Assert.Equal((LauncherSettings.CurrentFormat, (string?)null, "/old.nup"), (old.Format, old.DefaultChannel, old.Nup));
        // Unparseable JSON does not throw; it loads as defaults with no .nup set.
        File.WriteAllText(path, "{ broken");
        Assert.Null(LauncherSettings.Load(path).Nup);
    }

    [Fact]
    public void SignedSumsOpenOnlyUnderATrustedKeyAndUnchanged()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = Path.Combine(Directory.CreateTempSubdirectory().FullName, "trust.pem");
        File.WriteAllText(pem, key.ExportSubjectPublicKeyInfoPem());
        // The environment lookup returns the PEM path only for the trust variable, so the trusted
        // set is the built-in keys plus this one key.
        var trusted = ReleaseKeys.Current(n => n == ReleaseKeys.TrustVariable ? pem : null);
        Assert.Equal(ReleaseKeys.BuiltIn.Count + 1, trusted.Count);

        var hash = new string('a', 64);
        // The two lines differ on purpose: one ends in CRLF with two spaces before the name, the
        // other ends in LF with the "*" binary marker; both must parse.
        var sums = Encoding.UTF8.GetBytes($"{hash}  timeLink-v1.0.0-x86_64.AppImage\r\n{hash} *tools.lock\n");
        // A DER-encoded ECDSA P-256 signature over SHA-256, sent as base64 with a trailing newline
        // that Open must tolerate.
        var sig = Convert.ToBase64String(key.SignData(sums, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        var files = SignedSums.Open(sums, sig + "\n", trusted);
        Assert.Equal(hash, files["timeLink-v1.0.0-x86_64.AppImage"]);
        Assert.Equal(hash, files["tools.lock"]);

        // The built-in keys alone reject the signature, because the signing key is only in the
        // trusted set.
        Assert.Throws<InvalidDataException>(() => SignedSums.Open(sums, sig, ReleaseKeys.BuiltIn));
        // Changing one byte of the signed text makes the same signature fail under the trusted
        // keys.
        sums[0] = (byte)'b';
        Assert.Throws<InvalidDataException>(() => SignedSums.Open(sums, sig, trusted));
    }

    /// <summary>
    /// A one-asset GitHub-style release JSON; extra is spliced in raw, so it must end in a comma.
    /// </summary>
    static string Release(string tag, string asset, string extra = "", string url = "https://example.test/f") =>
        $$"""{ "tag_name": "{{tag}}", {{extra}} "assets": [ { "name": "{{asset}}", "browser_download_url": "{{url}}", "size": 7 } ] }""";

    [Fact]
    public void ReleaseListGivesTheNewestReleaseOfEachChannelAndProduct()
    {
        // Eight releases that test, in order, the publish time, a prerelease builder zip, an rc, a
        // draft, an http download URL, two nightlies that order differently as numbers than as
        // text, and a launcher asset.
        var list = ReleaseManifest.ParseList("[" + string.Join(",",
            Release("v1.0.0", "timeLink-v1.0.0-x86_64.AppImage", "\"published_at\": \"2025-01-02T03:04:05Z\","),
            Release("v1.10.0", "timeLinkBuilder-v1.10.0-windows-x64.zip", "\"prerelease\": true,"),
            Release("v1.10.1-rc.1", "timeLink-v1.10.1-rc.1-x86_64.AppImage", "\"prerelease\": true,"),
            Release("v1.11.0", "timeLink-v1.11.0-x86_64.AppImage", "\"draft\": true,"),
            Release("v1.12.0", "timeLink-v1.12.0-x86_64.AppImage", url: "http://example.test/f"),
            Release("nightly-12-0123abcd", "timeLink-nightly-12-0123abcd-x86_64.AppImage"),
            Release("nightly-9-89abcdef", "timeLink-nightly-9-89abcdef-x86_64.AppImage"),
            Release("v2.0.0", "timeLinkLauncher-v2.0.0-x86_64.AppImage")) + "]");

        Assert.Equal(new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero), list[0].Published);
        // Entry 4 is v1.12.0, whose asset URL is plain http; its asset is dropped, so the release
        // offers nothing.
        Assert.Empty(list[4].Assets);
        // v1.0.0 wins stable: v1.11.0 is a draft, v1.12.0 has no asset left, and v2.0.0 ships only
        // the launcher.
        Assert.Equal("v1.0.0", ReleaseManifest.Newest(list, "stable", Product.TimeLink));
        Assert.Equal("v1.10.1-rc.1", ReleaseManifest.Newest(list, "rc", Product.TimeLink));
        // nightly-12 beats nightly-9, so the build number is compared as a number: as text, "9"
        // would sort after "1".
        Assert.Equal("nightly-12-0123abcd", ReleaseManifest.Newest(list, "nightly", Product.TimeLink));
        Assert.Equal("v2.0.0", ReleaseManifest.Newest(list, "stable", Product.Launcher));
        // A release outranks its own rc, and a nightly is not counted as newer than a release.
        Assert.True(Versions.Newer("v1.2.0", "v1.2.0-rc.9") && !Versions.Newer("nightly-12-0123abcd", "v1.0.0"));

        Assert.Equal("v1.0.0", ReleaseManifest.ParseOne(Release("v1.0.0", "a")).Tag);
        // An asset with no "size" makes ParseOne throw.
        Assert.Throws<InvalidDataException>(() => ReleaseManifest.ParseOne("""{ "tag_name": "v1", "assets": [ { "name": "a", "browser_download_url": "https://x" } ] }"""));
        // A top-level object in place of an array is refused.
        Assert.Throws<InvalidDataException>(() => ReleaseManifest.ParseList("{}"));
    }

    [Fact]
    public void ToolsLockKeepsTheSystemsPartsAndRefusesAMalformedLock()
    {
        var sha = new string('0', 64);
        // Fields are: tool, name, version, system, SHA-256, size, install path, extracted source
        // or "-", then one URL and any mirrors. The text mixes a comment line with CRLF and LF
        // endings.
        var text = $"# tools\ntool python 3.12 windows-x64 {sha} 100 python/python.exe - https://a.test/p https://b.test/p\r\n"
            + $"tool builder 1 windows-x64 {sha} 5 bin/make.exe inner/make.exe https://a.test/m\n"
            + $"tool python 3.12 linux-x64 {sha} 100 python/bin/python3 - https://a.test/l\n";
        // Only the two windows-x64 lines are kept; the linux-x64 line is skipped.
        var parts = ToolsLock.Parse(text, "windows-x64");
        Assert.Equal(2, parts.Count);
        // The Part is compared with its mirrors cleared, because a list field would compare by
        // reference; the mirrors are checked on the next line.
        Assert.Equal(new Part(sha, 100, "python/python.exe", null, null, "https://a.test/p"), parts[0] with { Mirrors = null });
        Assert.Equal(["https://b.test/p"], parts[0].Mirrors!);
        // "bin/make.exe" taken from "inner/make.exe" splits into the destination folder "bin" and
        // the file name "make.exe".
        Assert.Equal(("bin", "inner/make.exe", "make.exe"), (parts[1].Dest, parts[1].From, parts[1].To));

        // A line with size 0 refuses the whole lock, even though its system is not the one asked
        // for.
        Assert.Throws<FormatException>(() => ToolsLock.Parse(text + $"tool x 1 linux-x64 {sha} 0 a - https://a.test/x\n", "windows-x64"));
        // A line with too few fields also fails the whole parse.
        Assert.Throws<FormatException>(() => ToolsLock.Parse(text + "tool x 1\n", "windows-x64"));
    }

    [Fact]
    public void BuildProgressFollowsMakeGameLines()
    {
        // Downloading is off and shaders are on, so the plan has no download stage but ends in a
        // shaders stage.
        var p = new BuildProgress(download: false, shaders: true);
        // "half" is not a number, so the line comes back as plain text, not as progress.
        Assert.IsType<MakeGameLine.Plain>(p.Feed("@@progress half"));
        p.Feed("@@stage read Read your game files");
        // This plain line marks the current read stage as kept from an earlier build.
        p.Feed("the game was read from this .nup before");
        // A trailing carriage return must not end up in the stage id.
        p.Feed("@@stage lift Translate\r");
        p.Feed("@@progress 0.5");
        var read = p.Stages[0];
        var lift = p.Stages[1];
        Assert.Equal((StageState.Done, true, "lift"), (read.State, read.Kept, p.Current));
        // Progress 0.5 in lift puts overall at lift's start plus half its weight.
        Assert.Equal(lift.Start + lift.Weight / 2, p.Overall, 9);

        p.Feed("@@stage compile Compile");
        p.Feed("@@plan 40 200");
        p.Feed("@@file a.cpp 1.5 new");
        p.Feed("@@file b.cpp 0.1 kept");
        p.Feed("@@eta 120");
        var compile = p.Stages[2];
        // The plan names 40 files and one file arrived as "new", hence "1 of 40 changed files";
        // the "kept" file marks the stage as kept.
        Assert.Equal(("1 of 40 changed files", true, 120.0), (compile.Note, compile.Kept, p.Eta));
        // This message skips the shaders stage; the text in parentheses becomes the reason in its
        // note.
        p.Feed("the shaders were not prepared now (no GPU): details");
        p.Feed("@@done /games/v1");
        // @@done sets the folder and forces overall progress to 1.0.
        Assert.Equal((true, "/games/v1", 1.0), (p.Finished, p.Folder, p.Overall));
        Assert.Equal(StageState.Skipped, p.Stages[^1].State);
        Assert.Equal("Left to the game's first start: no GPU", p.Stages[^1].Note);
        Assert.All(p.Stages.SkipLast(1), s => Assert.Equal(StageState.Done, s.State));
    }

    [Fact]
    public void BuildClockPacesTheForecastByTheStepsThisPcFinished()
    {
        var p = new BuildProgress(download: false, shaders: true, threads: 24);
        // Constructed with the same thread count as the progress, so both forecast for 24 threads.
        var clock = new BuildClock(24);
        p.Feed("@@stage read Read");
        clock.Observe(p, TimeSpan.Zero);
        p.Feed("@@stage lift Translate");
        // Read ran from 0 s to 152 s; a pace of 2 means read's reference forecast at 24 threads is
        // 76 s.
        clock.Observe(p, TimeSpan.FromSeconds(152));
        // read took twice its forecast: every step left is forecast at twice its reference time.
        Assert.Equal(2, clock.Pace(p), 9);
        // Time left is the whole forecast at pace 2, less the 152 s already spent.
        Assert.Equal(2 * BuildForecast.Total(false, true, 24) - 152, clock.SecondsLeft(p)!.Value, 6);

        p.Feed("@@stage compile Compile");
        p.Feed("@@eta 100");
        clock.Observe(p, TimeSpan.FromSeconds(200));
        clock.Observe(p, TimeSpan.FromSeconds(230));
        // Lift ran from the observation at 152 s to the one at 200 s, when compile began: 48 s.
        Assert.Equal(TimeSpan.FromSeconds(48), clock.Of("lift"));
        // The 70 is compile's own eta of 100 s reported at 200 s, less the 30 s gone by 230 s; the
        // steps after it are scaled by the pace.
        Assert.Equal(70 + (66 + BuildForecast.Seconds("shaders", 24)) * clock.Pace(p), clock.SecondsLeft(p)!.Value, 6);
        p.Feed("@@done /games/v1");
        // Once the build is done, nothing is left to forecast.
        Assert.Equal(0, clock.SecondsLeft(p));
    }

    [Fact]
    public void ProblemsAreReadFromBuildOutputAndCrashLogs()
    {
        // FromBuild classifies one line of build output by its text.
        Assert.Equal(ProblemKind.DiskFull, Problems.FromBuild("OSError: [Errno 28] No space left on device").Kind);
        // The antivirus wording wins even though the same line mentions no space left.
        Assert.Equal(ProblemKind.Antivirus, Problems.FromBuild("your antivirus most likely removed it; no space left").Kind);
        Assert.Equal(ProblemKind.IncompleteDump, Problems.FromBuild("the romfs still has 3 damaged files").Kind);
        Assert.Equal(ProblemKind.Unknown, Problems.FromBuild("exit status 1").Kind);

        // FromLog reads the GPU vendor from the "vk:" line and the crash from the "CRASH:" line.
        var crash = Problems.FromLog(["vk: NVIDIA GeForce RTX 4070, Vulkan 1.3, driver 560.1",
            @"CRASH: exception 0xC0000005 (read of 0x10) at C:\Games\timeLink.exe+0x1f"])!;
        // The signature is lowercased and drops the executable's folder, keeping the code and the
        // module offset.
        Assert.Equal((ProblemKind.GameCrashed, "0xc0000005 timelink.exe+0x1f"), (crash.Kind, crash.Signature));
        // The first offered fix links to the driver page of the vendor named in the log.
        Assert.Equal((FixKind.DriverPage, Problems.DriverPage("NVIDIA")), (crash.Fixes[0].Kind, crash.Fixes[0].Link));
        // With no "vk:" line, the vendor is passed in, and a lost Vulkan device reads as GPU loss.
        Assert.Equal(ProblemKind.GpuLost, Problems.FromLog(["VK_ERROR_DEVICE_LOST"], "AMD")!.Kind);
        // A log with no crash line gives no problem at all.
        Assert.Null(Problems.FromLog(["vk: AMD Radeon RX 7600, Vulkan 1.3, driver 2.0", "started"]));
    }

    [Fact]
    public void TheLauncherMenuEntryIsWrittenAndRemoved()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        // Only XDG_DATA_HOME is answered, so the entry and the icon land in the temp folder.
        string? Env(string name) => name == "XDG_DATA_HOME" ? data : null;
        var appImage = "/opt/time link/timeLinkLauncher.AppImage";
        // The path contains a space, and the bytes are the icon's contents.
        Shortcuts.AddLauncherToMenu(appImage, [1, 2, 3], Env);
        var (entry, icon) = Shortcuts.LauncherMenuPaths(Env);
        Assert.StartsWith(data, entry);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(icon));
        // The Exec path is quoted because of that space.
        Assert.Contains("Exec=\"/opt/time link/timeLinkLauncher.AppImage\"\n", File.ReadAllText(entry));
        Assert.Equal(appImage, Shortcuts.LauncherInMenu(Env));

        // Removing the entry deletes both files, and the menu then reports no launcher.
        Shortcuts.RemoveLauncherFromMenu(Env);
        Assert.False(File.Exists(entry) || File.Exists(icon));
        Assert.Null(Shortcuts.LauncherInMenu(Env));
    }
}
