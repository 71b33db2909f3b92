using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace TimeLinkLauncher.Core;

/// <summary>The builders installed under the launcher home, one folder per release tag.</summary>
public sealed class Toolchains(string root, IFetcher fetcher)
{
    /// <summary>What an installed toolchain is, written into its folder as the install's last step, so a
    /// folder without one is a half install and never found.</summary>
    public sealed class Record
    {
        public string Tag { get; set; } = "";
        public ListKind Kind { get; set; }
        public string? Run { get; set; }
    }

    public const string RecordName = "toolchain.json";

    /// <summary>What the AppImage runtime tells the programs it starts about itself.</summary>
    static readonly string[] AppImageVariables = ["APPIMAGE", "APPDIR", "ARGV0", "OWD"];

    /// <summary>Deletes a folder and everything in it, read-only files included. A link is removed
    /// itself; what it points to is never entered.</summary>
    public static void DeleteTree(string path)
    {
        var dir = new DirectoryInfo(path);
        if (dir.LinkTarget is null)
        {
            if (!dir.Exists) return;
            // A read-only folder would refuse the removal of what it holds.
            dir.Attributes &= ~FileAttributes.ReadOnly;
            foreach (var entry in dir.EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo sub) { DeleteTree(sub.FullName); continue; }
                // Attributes are left alone on a link: setting them would change what it points to.
                if (entry.LinkTarget is null) entry.Attributes &= ~FileAttributes.ReadOnly;
                entry.Delete();
            }
        }
        dir.Delete();
    }

    /// <summary>Takes the launcher's own AppImage out of a child's environment, so the child does not
    /// take itself for the launcher: the runtime's variables, and the path entries inside its mount.</summary>
    public static void WithoutOurAppImage(IDictionary<string, string?> env)
    {
        var appDir = env.TryGetValue("APPDIR", out var d) && !string.IsNullOrEmpty(d) ? Path.TrimEndingDirectorySeparator(d) : null;
        foreach (var name in AppImageVariables) env.Remove(name);
        if (appDir is null) return;
        foreach (var name in new[] { "PATH", "LD_LIBRARY_PATH" })
            if (env.TryGetValue(name, out var list) && list is not null)
                env[name] = string.Join(Path.PathSeparator, list.Split(Path.PathSeparator)
                    .Where(p => p != appDir && !p.StartsWith(appDir + "/", StringComparison.Ordinal)));
    }

    /// <summary>The installed toolchain of a release, or null when there is none, or only half of one.</summary>
    public Toolchain? Find(string tag)
    {
        var folder = Path.Combine(root, tag);
        try
        {
            var record = JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(folder, RecordName)), CoreJson.Default.Record);
            return record is not null && record.Tag == tag ? new Toolchain(tag, folder, record.Kind, record.Run) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Installs a release's builder AppImage: downloaded and checked, unpacked by
    /// <paramref name="extract"/> (the image, the folder to fill) or else by the image itself.</summary>
    public async Task<Toolchain> InstallAppImageAsync(string tag, FileRef image, Func<string, string, CancellationToken, Task>? extract, Action<ToolchainProgress> progress, CancellationToken cancel)
    {
        var staging = Begin(tag);
        var file = Path.Combine(staging, tag + ".AppImage");
        await DownloadAsync([image.Url], image.Sha256, image.Size, file,
            have => progress(new(image.Size > 0 ? (double)have / image.Size : 1, 1, 2, Tr.T("Downloading the build tools"))), cancel).ConfigureAwait(false);
        progress(new(1, 2, 2, Tr.T("Unpacking the build tools")));
        var tree = Path.Combine(staging, "tree");
        await (extract ?? SelfExtractAsync)(file, tree, cancel).ConfigureAwait(false);
        return Finish(tag, staging, tree, new Record { Tag = tag, Kind = ListKind.Linux });
    }

    /// <summary>An AppImage unpacked by itself: <c>--appimage-extract</c> run in a folder of its own
    /// gives <c>squashfs-root/</c>, which becomes <paramref name="into"/>.</summary>
    static async Task SelfExtractAsync(string image, string into, CancellationToken cancel)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(image, File.GetUnixFileMode(image) | UnixFileMode.UserExecute);
        var at = Path.Combine(Path.GetDirectoryName(into)!, "extract");
        Directory.CreateDirectory(at);
        var start = new System.Diagnostics.ProcessStartInfo(image) { WorkingDirectory = at };
        start.ArgumentList.Add("--appimage-extract");
        WithoutOurAppImage(start.Environment);
        string? last = null;
        var code = await MakeGameRun.RunAsync(start, _ => { }, e => last = e, cancel).ConfigureAwait(false);
        var tree = Path.Combine(at, "squashfs-root");
        if (code != 0 || !Directory.Exists(tree))
            throw new IOException(Tr.F("The build tools could not be unpacked (exit code {0}). {1}", code, last ?? ""));
        Directory.Move(tree, into);
    }

    /// <summary>Installs the Windows tools list: each part downloaded and checked, then placed.</summary>
    public async Task<Toolchain> InstallAsync(PartsList list, Action<ToolchainProgress> progress, CancellationToken cancel)
    {
        var staging = Begin(list.Tag);
        var tree = Path.Combine(staging, "tree");
        var total = list.Parts.Sum(p => p.Size);
        long done = 0;
        for (var i = 0; i < list.Parts.Count; i++)
        {
            var part = list.Parts[i];
            var file = Path.Combine(staging, "part" + i);
            var text = Tr.F("Downloading the build tools ({0} of {1})", i + 1, list.Parts.Count);
            await DownloadAsync([part.Url, .. part.Mirrors ?? []], part.Sha, part.Size, file,
                have => progress(new(total > 0 ? (double)(done + have) / total : 1, i + 1, list.Parts.Count, text)), cancel).ConfigureAwait(false);
            done += part.Size;
            var dest = Path.Combine(tree, part.Dest);
            if (part.From is null && part.Dest != ".")
            {
                // Placed at Dest as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Move(file, dest, overwrite: true);
            }
            else if (part.From is null)
                // The builder ZIP, unpacked at the root.
                ZipFile.ExtractToDirectory(file, tree, overwriteFiles: true);
            else
            {
                // An archive whose From is relocated to Dest/To.
                var unpacked = Path.Combine(staging, "unpacked" + i);
                ZipFile.ExtractToDirectory(file, unpacked, overwriteFiles: true);
                var from = Path.Combine(unpacked, part.From);
                var to = Path.Combine(dest, part.To ?? Path.GetFileName(part.From));
                Directory.CreateDirectory(dest);
                if (Directory.Exists(from)) Directory.Move(from, to);
                else File.Move(from, to, overwrite: true);
                DeleteTree(unpacked);
            }
            File.Delete(file);
        }
        progress(new(1, list.Parts.Count, list.Parts.Count, Tr.T("The build tools are ready")));
        return Finish(list.Tag, staging, tree, new Record { Tag = list.Tag, Kind = list.Kind, Run = list.Run });
    }

    /// <summary>Deletes every toolchain whose tag no build uses.</summary>
    public void Prune(IEnumerable<string> versions)
    {
        if (!Directory.Exists(root)) return;
        var used = versions.ToHashSet(StringComparer.Ordinal);
        foreach (var folder in Directory.EnumerateDirectories(root))
            if (!used.Contains(Path.GetFileName(folder)))
                DeleteTree(folder);
    }

    /// <summary>A fresh folder beside the toolchains to put one together in.</summary>
    string Begin(string tag)
    {
        var staging = Path.Combine(root, "." + tag + ".partial");
        DeleteTree(staging);
        Directory.CreateDirectory(staging);
        return staging;
    }

    /// <summary>The tree takes the toolchain's place, and the record is written last.</summary>
    Toolchain Finish(string tag, string staging, string tree, Record record)
    {
        var folder = Path.Combine(root, tag);
        DeleteTree(folder);
        Directory.Move(tree, folder);
        DeleteTree(staging);
        AtomicFile.Write(Path.Combine(folder, RecordName), JsonSerializer.Serialize(record, CoreJson.Default.Record));
        return new Toolchain(tag, folder, record.Kind, record.Run);
    }

    /// <summary>A file downloaded to <paramref name="to"/>, from the first address that gives it, with its
    /// size and SHA-256 checked against what the release names.</summary>
    async Task DownloadAsync(IReadOnlyList<string> urls, string sha256, long size, string to, Action<long> progress, CancellationToken cancel)
    {
        for (var i = 0; ; i++)
        {
            try
            {
                await using (var stream = File.Create(to))
                    // The declared size is the cap, as for every release file.
                    await fetcher.DownloadAsync(urls[i], stream, have =>
                    {
                        if (have > size) throw new InvalidDataException($"{urls[i]} is larger than expected.");
                        progress(have);
                    }, cancel).ConfigureAwait(false);
                await using var read = File.OpenRead(to);
                if (read.Length != size || Convert.ToHexStringLower(await SHA256.HashDataAsync(read, cancel).ConfigureAwait(false)) != sha256)
                    throw new InvalidDataException($"{urls[i]} is not the file its release names (size or SHA-256).");
                return;
            }
            // A mirror is tried only when the address before it failed.
            catch (Exception e) when (e is FetchException or InvalidDataException && i + 1 < urls.Count) { }
        }
    }
}
