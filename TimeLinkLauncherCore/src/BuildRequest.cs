namespace TimeLinkLauncher.Core;

/// <summary>Where a build's game files come from: an Update file (a .nsp), a ROMFS and an ExeFS folder, or an update folder.</summary>
public abstract record BuildSource
{
    /// <summary>One combined Update file — an .nsp.</summary>
    public sealed record Nup(string Path) : BuildSource;

    /// <summary>Separate ROMFS and ExeFS folders.</summary>
    public sealed record Folders(string Romfs, string Exefs) : BuildSource;

    /// <summary>A game's own update folder, built from in place.</summary>
    public sealed record Update(string Folder) : BuildSource;
}

/// <summary>What a build is asked for, once the inputs are known.</summary>
public sealed record BuildRequest(
    BuildSource Source,
    string Out,
    string? Language = null,
    string? Work = null,
    int? Jobs = null,
    int? MemoryGb = null,
    bool PrepareShaders = true,
    bool Dlss = false, bool DlssLicense = false,
    bool Fsr = false, bool FsrLicense = false);
