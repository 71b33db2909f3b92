using System.Diagnostics;

namespace TimeLinkLauncher.Core;

/// <summary>One run of the release's make_game.py with the toolchain's python.</summary>
public sealed record MakeGameCommand(string FileName, IReadOnlyList<string> Arguments, string WorkingDirectory)
{
    public static MakeGameCommand For(Toolchain tools, BuildRequest request, Platform platform, LauncherHome home, string launcherPath) => throw new NotImplementedException();
    public static MakeGameCommand ForCheck(Toolchain tools, BuildSource source, Platform platform, LauncherHome home, string launcherPath, string work) => throw new NotImplementedException();
    public static bool FsrBuilds(Toolchain tools, Platform platform) => throw new NotImplementedException();
    public ProcessStartInfo StartInfo() => throw new NotImplementedException();
}
