using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TimeLinkLauncher.Core;

/// <summary>
/// The managed builds: builds.json.
///
/// <para>
/// This file is the launcher's memory, and the only place the builds being
/// <em>managed</em> are known. The launcher writes it, from this one type,
/// after every change.
/// </para>
///
/// <para>
/// <em>A channel is set when the build is registered, and chosen by the
/// user after that.</em> When a build is registered or replaced, the channel
/// it came with is kept if it is one of the channels; otherwise the track its
/// version names becomes its channel. <see cref="SetChannel"/> changes it
/// afterwards.
/// </para>
/// </summary>
public sealed class BuildRegistry
{
    /// <summary>
    /// The path builds.json is read from and written to; Save always writes the whole list here.
    /// </summary>
    readonly string path;
    readonly List<BuildEntry> builds;
    readonly Func<DateTimeOffset> now;

    BuildRegistry(
        string path,
        List<BuildEntry> builds,
        Func<DateTimeOffset>? now,
        bool existed,
        string? problem)
    {
        this.path = path;
        this.builds = builds;
        // Tests pass a clock so Created and Updated are predictable; otherwise the current UTC
        // time is used.
        this.now = now ?? (() => DateTimeOffset.UtcNow);

        Existed = existed;
        Problem = problem;
        // Loaded data may mark several builds default or none; this leaves exactly one while any
        // build exists.
        Normalize();
    }

    /// <summary>
    /// Whether the file was there at all. A user who has registered nothing is
    /// the common case, and not a problem to report.
    /// </summary>
    public bool Existed { get; }

    /// <summary>A file that exists and is unusable, and the reason.</summary>
    public string? Problem { get; }

    /// <summary>Every managed build, in the order the user arranged them.</summary>
    public IReadOnlyList<BuildEntry> Builds => builds;

    /// <summary>The build that is played, or <see langword="null"/> at the very
    /// beginning, before anything has been registered.</summary>
    public BuildEntry? Default => builds.FirstOrDefault(b => b.Default);

    public static BuildRegistry Load(string path, Func<DateTimeOffset>? now = null)
    {
        // No file means nothing registered yet: an empty registry with no problem to report.
        if (!File.Exists(path))
            return new BuildRegistry(path, [], now, existed: false, problem: null);

        try
        {
            var file = JsonSerializer.Deserialize(File.ReadAllText(path), CoreJson.Default.RegistryFile)
                       ?? throw new JsonException("builds.json is empty");

            // Only format 1 is understood; any other number is treated like a broken file, so it
            // is copied aside and the registry starts empty.
            if (file.Format != 1)
                throw new JsonException(
                    $"builds.json has format {file.Format}, which this launcher does not know");

            // Null entries and entries without a folder are dropped, since the folder is what
            // identifies a build.
            var all = file.Builds.Where(b => b != null && b.Folder.Length > 0).ToList();

            foreach (var b in all)
            {
                // An entry saved without an id gets a fresh one so Find, Remove and SetDefault can
                // reach it.
                if (b.Id.Length == 0) b.Id = NewId();

                // A channel that is not one of the channels is replaced by the
                // track the version names.
                if (!Versions.IsChannel(b.Channel)) b.Channel = Versions.TrackOf(b.Version);
            }

            return new BuildRegistry(path, all, now, existed: true, problem: null);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Started again is better than not starting at all. The broken
            // file is kept aside so that it can be looked at.
            try { File.Copy(path, path + ".broken", overwrite: true); }
            catch (Exception) { }

            // The registry starts empty but Existed stays true, so the caller can tell a broken
            // file from a missing one through Problem.
            return new BuildRegistry(path, [], now, existed: true, problem: e.Message);
        }
    }

    /// <summary>
    /// Twelve hex characters of a new GUID.
    /// </summary>
    static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Whether two folders are the same one. Cross-platform: Windows folders
    /// are compared without regard to letter case, because nothing on Windows
    /// knows the difference; everywhere else they are not.
    /// </summary>
    public static bool SameFolder(string a, string b)
    {
        static string Norm(string p)
        {
            try { p = Path.GetFullPath(p); }
            catch (Exception) { }

            return Path.TrimEndingDirectorySeparator(p);
        }

        // A backslash in either path is taken as a Windows path even off Windows, so such paths
        // compare without letter case.
        var windows = OperatingSystem.IsWindows() || a.Contains('\\') || b.Contains('\\');

        return string.Equals(
            Norm(a),
            Norm(b),
            windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    public BuildEntry? Find(string id) => builds.FirstOrDefault(b => b.Id == id);

    public BuildEntry? FindByFolder(string folder) => builds.FirstOrDefault(b => SameFolder(b.Folder, folder));

    /// <summary>
    /// Registers a build already on disk. The channel given is kept if it is
    /// one of the channels; otherwise the channel is taken from the version.
    /// </summary>
    public BuildEntry Add(string folder, string version, string? channel, string? name = null, bool makeDefault = false)
    {
        var now = this.now();
        // Registering a folder already known updates that entry instead of adding a second record
        // for it.
        var existing = FindByFolder(folder);

        if (existing == null)
        {
            existing = new BuildEntry
            {
                Id = NewId(),
                Folder = folder,
                Name = name ?? DefaultName(folder),
                Created = now
            };

            builds.Add(existing);
        }
        else if (name != null)
        {
            // A null name keeps the existing name; only an explicit name renames.
            existing.Name = name;
        }

        existing.Version = version ?? existing.Version;
        existing.Channel = Versions.IsChannel(channel) ? channel! : Versions.TrackOf(existing.Version);
        existing.Updated = now;

        if (makeDefault) SetDefault(existing.Id);

        // If the list was empty before, the new build becomes the default here even without
        // makeDefault.
        Normalize();
        return existing;
    }

    static string DefaultName(string folder)
    {
        var trimmed = folder.TrimEnd('/', '\\');
        var i = trimmed.LastIndexOfAny(['/', '\\']);
        var name = i < 0 ? trimmed : trimmed[(i + 1)..];

        // A folder that trims to nothing, such as "/", falls back to a fixed name.
        return name.Length > 0 ? name : "timeLink";
    }

    /// <summary>
    /// Stops managing a build. The folder is untouched: the user may well want
    /// it back someday, and forgetting is not deleting. Returns false if the
    /// id is unknown.
    /// </summary>
    public bool Remove(string id)
    {
        var build = Find(id);
        if (build == null) return false;

        builds.Remove(build);
        // If the removed build was the default, the first remaining build becomes the default.
        Normalize();
        return true;
    }

    /// <summary>
    /// Replaces one build with another, in place: the first build, its place
    /// in the list and whether it is the one played are all kept, because to a
    /// user upgrading a build is one thing having changed rather than one
    /// thing leaving and another arriving.
    ///
    /// <para>
    /// If another build already lives in the folder the result is to live in,
    /// that one is the build replaced, and the first is what stays. Two
    /// records for one folder is a state the records are never in.
    /// </para>
    /// </summary>
    public BuildEntry Replace(string oldId, string folder, string version, string? channel)
    {
        var current = Find(oldId) ?? throw new KeyNotFoundException("No build " + oldId);
        var landing = FindByFolder(folder);

        // The record already in the target folder is dropped, and its default flag passes to the
        // build that stays.
        if (landing != null && landing != current)
        {
            builds.Remove(landing);
            if (landing.Default) current.Default = true;
        }

        // A new folder without a name of its own is named for itself: the name
        // the user chose for the folder an hour ago would be a lie now.
        if (!SameFolder(current.Folder, folder)) current.Name = DefaultName(folder);

        current.Folder = folder;
        current.Version = version ?? current.Version;

        // As in Add: the channel given where it is one, otherwise the version's.
        current.Channel = Versions.IsChannel(channel) ? channel! : Versions.TrackOf(current.Version);
        current.Updated = now();
        // The stored size belonged to the old contents, so it is cleared rather than left wrong.
        current.Bytes = null;

        Normalize();
        return current;
    }

    public void SetDefault(string id)
    {
        if (Find(id) == null) throw new KeyNotFoundException("No build " + id);

        // Exactly one build ends up default; the id was checked first, so none is never the
        // result.
        foreach (var b in builds)
            b.Default = b.Id == id;
    }

    public void SetChannel(string id, string channel)
    {
        if (!Versions.IsChannel(channel)) throw new ArgumentException("Not a channel: " + channel, nameof(channel));
        (Find(id) ?? throw new KeyNotFoundException("No build " + id)).Channel = channel;
    }

    /// <summary>There is always a default while there is any build at all.</summary>
    void Normalize()
    {
        var chosen = builds.FirstOrDefault(b => b.Default) ?? builds.FirstOrDefault();

        foreach (var b in builds)
            b.Default = b == chosen;
    }

    public void Save()
    {
        // Normalized again before writing so the saved file always has one default while any build
        // exists.
        Normalize();
        AtomicFile.Write(path, JsonSerializer.Serialize(new RegistryFile { Builds = builds }, CoreJson.Default.RegistryFile));
    }

    /// <summary>
    /// Deletes a build's folder, safely. It refuses rather than guesses:
    ///
    /// <list type="bullet">
    /// <item><description>Not a drive root, not anything but a game folder,
    /// not a link.</description></item>
    /// <item><description>Not a folder holding the user's home folder, nor
    /// one holding any of the paths the caller asks to keep.</description></item>
    /// </list>
    /// </summary>
    public static void DeleteFolder(
        string folder,
        Platform platform,
        IEnumerable<string>? keep = null,
        Func<string, string?>? getenv = null)
    {
        var full = Path.GetFullPath(folder);

        // GetPathRoot of "C:\" or "/" equals the path itself, which is what marks a root.
        if (Path.GetPathRoot(full) == full)
            throw new IOException("Will not delete a drive's root: " + folder);

        if (!GameFolder.IsGameFolder(full, platform))
            throw new IOException("This folder is not a timeLink game folder, so the launcher does not delete it: " + folder);

        // Checked after the game-folder test; a linked folder is refused so deletion never follows
        // it to another tree.
        if (new DirectoryInfo(full).LinkTarget != null)
            throw new IOException("This folder is a link to another one, so the launcher does not delete it: " + folder);

        if (Holds(full, LauncherHome.Home(getenv ?? Environment.GetEnvironmentVariable)))
            throw new IOException("This folder holds your home folder, so the launcher does not delete it: " + folder);

        // Null keep means nothing extra to protect; the first protected path inside the folder is
        // named in the error.
        var kept = (keep ?? []).FirstOrDefault(k => Holds(full, k));

        if (kept != null)
            throw new IOException("This folder holds " + kept + ", which the launcher keeps, so it does not delete it: " + folder);

        Toolchains.DeleteTree(full);
    }

    static bool Holds(string folder, string path)
    {
        static string Norm(string p)
        {
            try { p = Path.GetFullPath(p); }
            catch (Exception) { }

            return Path.TrimEndingDirectorySeparator(p);
        }

        if (SameFolder(folder, path)) return true;

        var windows = OperatingSystem.IsWindows() || folder.Contains('\\') || path.Contains('\\');
        var sep = windows ? '\\' : '/';

        // The separator is appended so "/games/a" does not count as holding "/games/ab".
        return Norm(path).StartsWith(
            Norm(folder) + sep,
            windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
