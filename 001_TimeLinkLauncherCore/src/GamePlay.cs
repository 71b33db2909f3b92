using System.Diagnostics;

namespace TimeLinkLauncher.Core;

/// <summary>How a built game is started.</summary>
public static class GamePlay
{
    public static string? UserFolder(SaveEnvironment env, string folder) => throw new NotImplementedException();
    public static ProcessStartInfo StartInfo(string folder, Platform platform, string? arguments, string? saves) => throw new NotImplementedException();
}
