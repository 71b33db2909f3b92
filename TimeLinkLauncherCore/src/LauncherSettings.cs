using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TimeLinkLauncher.Core;

/// <summary>
/// The choices the launcher remembers between runs. The game's own paths (nup, romfs, exefs, output and
/// language) sit here at the top level, next to the launcher's own choices.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>The format this build writes.</summary>
    public const int CurrentFormat = 2;

    /// <summary>Which settings schema this file is. Anything below 2 is migrated on load.</summary>
    public int Format { get; set; } = CurrentFormat;

    public string? Nup { get; set; }
    public string? Romfs { get; set; }
    public string? Exefs { get; set; }
    public string? Language { get; set; }
    public string? UiLanguage { get; set; }
    // Optional upscalers, both default off.
    public bool Dlss { get; set; }
    public bool DlssLicense { get; set; }
    public bool Fsr { get; set; }
    public bool FsrLicense { get; set; }
    public bool FsrLinuxNotice { get; set; }
    // Pre-compile PC shaders while packaging, so the game does not stall on first sight of them. On by default.
    public bool PrepareShaders { get; set; } = true;
    public bool CheckUpdates { get; set; } = true;
    public int? MemoryGb { get; set; }
    public int? BuildWorkers { get; set; }
    public string? Work { get; set; }
    public string? BuildsFolder { get; set; }

    /// <summary>Whether shortcuts open the launcher rather than what they point at on its own.</summary>
    public bool? ShortcutsOpenLauncher { get; set; }

    /// <summary>What a build is made from. Pick a channel here to keep a build on it whatever the launcher runs, or
    /// <see langword="null"/> to follow the launcher's channel.</summary>
    public string? DefaultChannel { get; set; }

    /// <summary>The channel this launcher downloads from, independent of the game's. Null keeps the launcher on the
    /// channel it was made from; only known channels are accepted.</summary>
    public string? LauncherChannel { get; set; }

    public bool HookshotSavesAsked { get; set; }

    public bool Nx2naviSavesAsked { get; set; }

    /// <summary>The crash logs that are known, and the moment each stopped being new.</summary>
    public Dictionary<string, long>? SeenCrashLogs { get; set; } = new Dictionary<string, long>();

    /// <summary>The UTC ticks that crash checks go back to. An absent value means there is nothing to go back to.</summary>
    public long? CrashChecksSince { get; set; }

    /// <summary>The channel a build should be made from: the one chosen here, else the one the launcher runs on.</summary>
    public string? BuildChannel(string ownTag) => DefaultChannel ?? SelfUpdate.ChannelOf(ownTag, LauncherChannel);

    public static string DefaultBuildsFolder(System.Func<string, string?>? getenv = null) =>
        Path.Combine(LauncherHome.Home(getenv ?? Environment.GetEnvironmentVariable), "Games", "timeLink");

    /// <summary>The configured builds folder, or the one a machine that never chose has.</summary>
    public string BuildsFolderOrDefault(System.Func<string, string?>? getenv = null) =>
        string.IsNullOrWhiteSpace(BuildsFolder) ? DefaultBuildsFolder(getenv) : BuildsFolder!;

    /// <summary>A free folder for a build: named after its tag when it has one, else <c>timeLink</c>, with a number
    /// added until the name is not taken.</summary>
    public static string FolderFor(string buildsFolder, string? version, System.Func<string, bool>? taken = null)
    {
        // Anything already present under the name counts as taken, a plain file as well as a
        // folder, so the result never lands on an existing path.
        taken ??= p => Directory.Exists(p) || File.Exists(p);
        // A version that is not a tag name, null included, falls back to the shared name and never
        // reaches the path.
        var name = Versions.IsTagName(version) ? version! : "timeLink";
        var path = Path.Combine(buildsFolder, name);
        // Numbering starts at 2, so "v1" is followed by "v1 (2)", then "v1 (3)". If every name
        // stays taken, this loops forever.
        for (int n = 2; taken(path); n++)
            path = Path.Combine(buildsFolder, $"{name} ({n})");
        return path;
    }

    /// <summary>The UI language: the chosen one, else the system's when we ship it, else en-US.</summary>
    public string UiLanguageOr(string system) => UiLanguage ?? Tr.Pick(system) ?? "en-US";

    /// <summary>Loads the file, or gives defaults when there is none yet — the first run must work with no file.</summary>
    public static LauncherSettings Load(string path)
    {
        try
        {
            // A file holding only "null" deserializes to null and is treated like a missing file.
            var loaded = JsonSerializer.Deserialize(File.ReadAllText(path), CoreJson.Default.LauncherSettings)
                ?? new LauncherSettings();
            // Older settings could store a "stable" DefaultChannel, which no longer names a channel.
            if (loaded.Format < CurrentFormat)
            {
                // Only files older than the current format lose "stable"; once migrated, the
                // format is raised so this runs once per file.
                if (loaded.DefaultChannel == "stable") loaded.DefaultChannel = null;
                loaded.Format = CurrentFormat;
            }
            // Loaded values pass the same checks as saved ones, so a hand-edited file cannot bring
            // in an unknown channel or a non-positive count.
            return loaded.Checked();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {   // Settings are advisory: a file we cannot read must not stop the launcher from opening.
            // A missing file raises an IOException and so also ends here, giving the defaults the
            // first run needs.
            return new LauncherSettings();
        }
    }

    /// <summary>
    /// Drops the values the whole application must be able to rely on: a channel that is not known
    /// (<see cref="Versions.IsChannel"/>), a language we do not ship, a non-positive worker count or
    /// memory figure, and an upscaler whose licence has not been agreed.
    /// </summary>
    private LauncherSettings Checked()
    {
        if (DefaultChannel != null && !Versions.IsChannel(DefaultChannel)) DefaultChannel = null;
        if (LauncherChannel != null && !Versions.IsChannel(LauncherChannel)) LauncherChannel = null;
        // The language is replaced by what Tr.Pick gives for it; the UI language is kept only as
        // that result.
        UiLanguage = Tr.Pick(UiLanguage);
        if (MemoryGb is <= 0) MemoryGb = null;
        if (BuildWorkers is <= 0) BuildWorkers = null;
        if (!DlssLicense) Dlss = false;
        // FSR survives with either the licence or the Linux notice agreed; DLSS needs its own
        // licence.
        if (!FsrLicense && !FsrLinuxNotice) Fsr = false;
        // The dictionary is restored when the file held an explicit null, so callers can use it
        // without a null check.
        SeenCrashLogs ??= new Dictionary<string, long>();
        return this;
    }

    /// <summary>
    /// Saving runs the checks on this instance first, so the object in memory is changed as well as
    /// the file.
    /// </summary>
    public void Save(string path) => AtomicFile.Write(path, JsonSerializer.Serialize(Checked(), CoreJson.Default.LauncherSettings));
}
