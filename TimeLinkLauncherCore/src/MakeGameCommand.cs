using System.Diagnostics;
using System.Globalization;

namespace TimeLinkLauncher.Core;

/// <summary>One run of the release's make_game.py with the toolchain's python.</summary>
public sealed record MakeGameCommand(string FileName, IReadOnlyList<string> Arguments, string WorkingDirectory)
{
    /// <summary>The toolchain's own libraries, put first on the library path on Linux when the folder is there.</summary>
    public string? Libraries { get; init; }

    /// <summary>The build: the game files of <paramref name="request"/> into its Out folder. DLSS and FSR are
    /// asked for only with their licence accepted, FSR only from tools that can build it.</summary>
    public static MakeGameCommand For(Toolchain tools, BuildRequest request, Platform platform, LauncherHome home, string launcherPath)
    {
        var args = Start(tools, request.Source);
        args.AddRange(["--out", request.Out]);
        if (request.Work is { } work) args.AddRange(["--work", work]);
        if (request.Language is { } language) args.AddRange(["--language", language]);
        if (request.Jobs is { } jobs) args.AddRange(["--jobs", jobs.ToString(CultureInfo.InvariantCulture)]);
        if (request.MemoryGb is { } memory) args.AddRange(["--memory", memory.ToString(CultureInfo.InvariantCulture)]);
        if (!request.PrepareShaders) args.Add("--no-shaders");
        // The SDKs the build downloads stay in the launcher's own folders.
        if (request.Dlss && request.DlssLicense) args.AddRange(["--dlss", "--ngx-sdk", home.NgxSdk]);
        if (request.Fsr && request.FsrLicense && FsrBuilds(tools, platform))
        {
            args.Add("--fsr");
            // On Linux nothing is downloaded for FSR.
            if (platform == Platform.Windows) args.AddRange(["--ffx-sdk", home.FfxSdk]);
        }
        args.AddRange(["--launcher", launcherPath]);
        return Of(tools, platform, args);
    }

    /// <summary>The check: whether the tools can build from <paramref name="source"/>, answered with one <c>@@check</c> line.</summary>
    public static MakeGameCommand ForCheck(Toolchain tools, BuildSource source, Platform platform, LauncherHome home, string launcherPath, string work)
    {
        var args = Start(tools, source);
        args.Insert(2, "--check");
        args.AddRange(["--work", work, "--launcher", launcherPath]);
        return Of(tools, platform, args);
    }

    /// <summary>Whether these tools can build FSR 4 in: on Windows the runtime is downloaded; on Linux it
    /// is compiled in, from the FSR API headers the tools carry.</summary>
    public static bool FsrBuilds(Toolchain tools, Platform platform) =>
        platform == Platform.Windows || Directory.Exists(Path.Combine(tools.ToolsRoot, "include", "ffx_api"));

    public ProcessStartInfo StartInfo()
    {
        var info = new ProcessStartInfo(FileName) { WorkingDirectory = WorkingDirectory, UseShellExecute = false };
        foreach (var a in Arguments) info.ArgumentList.Add(a);
        // The tools are not the launcher, even when the launcher is an AppImage.
        Toolchains.WithoutOurAppImage(info.Environment);
        if (Libraries is { } lib && Directory.Exists(lib))
            info.Environment["LD_LIBRARY_PATH"] = info.Environment.TryGetValue("LD_LIBRARY_PATH", out var had) && !string.IsNullOrEmpty(had)
                ? lib + Path.PathSeparator + had : lib;
        return info;
    }

    /// <summary>Python unbuffered, so every line arrives as it is said; then the script and the game files.</summary>
    static List<string> Start(Toolchain tools, BuildSource source)
    {
        List<string> args = ["-u", tools.MakeGame];
        args.AddRange(source switch
        {
            BuildSource.Nup n => ["--nup", n.Path],
            BuildSource.Folders f => ["--romfs", f.Romfs, "--exefs", f.Exefs],
            BuildSource.Update u => ["--update", u.Folder],
            _ => throw new ArgumentException("Not a build source: " + source, nameof(source)),
        });
        return args;
    }

    /// <summary>Run from the script's own folder.</summary>
    static MakeGameCommand Of(Toolchain tools, Platform platform, List<string> args) =>
        new(tools.Python, args, Path.GetDirectoryName(tools.MakeGame)!) { Libraries = platform == Platform.Linux ? tools.LibRoot : null };
}
