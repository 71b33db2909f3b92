using System.Diagnostics;

namespace TimeLinkLauncher.Core;

/// <summary>How a built game is started.</summary>
public static class GamePlay
{
    /// <summary>Where the game keeps its saves and settings: the shared user folder, or null for a
    /// portable folder, whose game keeps them in its own folder.</summary>
    public static string? UserFolder(SaveEnvironment env, string folder) =>
        GameFolder.Portable(folder) ? null : env.TimeLinkUser;

    /// <summary>The game's executable started in its folder, told the user folder when there is one.</summary>
    public static ProcessStartInfo StartInfo(string folder, Platform platform, IReadOnlyList<string>? arguments, string? saves)
    {
        var info = new ProcessStartInfo(GameFolder.ExePath(folder, platform)) { WorkingDirectory = folder, UseShellExecute = false };
        foreach (var a in arguments ?? []) info.ArgumentList.Add(a);
        if (saves is not null) { info.ArgumentList.Add("--user"); info.ArgumentList.Add(saves); }
        // The game is not the launcher, even when the launcher is an AppImage.
        Toolchains.WithoutOurAppImage(info.Environment);
        return info;
    }
}
