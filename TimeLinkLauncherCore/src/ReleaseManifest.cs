using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace TimeLinkLauncher.Core;

/// <summary>
/// What a release offers, worked out from GitHub's release and the sums file
/// it was sent with. One release serves both products:
/// <c>timeLinkLauncher-*</c> is the launcher's files, <c>timeLink-*</c> is the
/// game's, and each is checked against the same signed SHA256SUMS.
/// </summary>
public static class ReleaseManifest
{
    /// <summary>The sanity bound on any release file — past it is abuse.</summary>
    public const long MaxFile = 16L * 1024 * 1024 * 1024;

    /// <summary>Whether a release carries files of a product. A release can
    /// carry both apps, so the asset names tell them apart.</summary>
    public static bool Ships(ListedRelease r, Product product) =>
        r.Assets.Any(a => a.Name.StartsWith(FilePrefix(product), StringComparison.Ordinal)
            && (product.Name == Product.Launcher.Name || !a.Name.StartsWith(FilePrefix(Product.Launcher), StringComparison.Ordinal)));

    /// <summary>The releases, from the repositories API's list of
    /// releases.</summary>
    public static IReadOnlyList<ListedRelease> ParseList(string json)
    {
        try
        {
            // The array is parsed inside the try so a body that is not a JSON array
            // (EnumerateArray throws InvalidOperationException) reaches callers as
            // InvalidDataException like any other malformed listing.
            using var document = JsonDocument.Parse(json);
            return document.RootElement.EnumerateArray().Select(Listed).ToList();
        }
        catch (Exception e) when (
            e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Every parse failure becomes InvalidDataException, the one type ListAsync catches and
            // reports through Problem.
            throw new InvalidDataException($"The release list cannot be read: {e.Message}", e);
        }
    }

    /// <summary>One release, from the repositories API's tag lookup.</summary>
    public static ListedRelease ParseOne(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Listed reads the root directly; an object missing "size" on an asset surfaces as
            // KeyNotFoundException and is rewrapped below.
            return Listed(document.RootElement);
        }
        catch (Exception e) when (
            e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException($"The release cannot be read: {e.Message}", e);
        }
    }

    /// <summary>
    /// Absent or non-string properties read as null, so a JSON null or a number never becomes a
    /// string.
    /// </summary>
    private static string? Opt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only a literal true counts; a missing flag, false or any other kind reads as false.
    /// </summary>
    private static bool Flag(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static ListedRelease Listed(JsonElement r)
    {
        var assets = new List<(string Name, string Url, long Size)>();
        if (r.TryGetProperty("assets", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in list.EnumerateArray())
            {
                var name = Opt(a, "name");
                // An asset without a name cannot be matched against the sums file, so it is
                // skipped instead of failing the release.
                if (name is null)
                {
                    continue;
                }
                var url = Opt(a, "browser_download_url");
                // Only https download links are kept; an asset with any other URL is dropped as if
                // absent, so its product file is left out later.
                if (url is not null && url.StartsWith("https://", StringComparison.Ordinal))
                {
                    // Size is required on a kept asset; a missing or non-integer size throws and
                    // fails the whole parse.
                    assets.Add((name, url, a.GetProperty("size").GetInt64()));
                }
            }
        }
        // A timestamp without an offset is read as UTC; an unparseable one leaves Published null
        // rather than failing.
        DateTimeOffset? published = Opt(r, "published_at") is { } p &&
                        DateTimeOffset.TryParse(p, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal, out var when) ? when : null;
        var page = Opt(r, "html_url");
        // A missing tag becomes empty, which Versions.IsTagName filtering in Newest is then
        // expected to reject.
        return new ListedRelease(Opt(r, "tag_name") ?? "", Flag(r, "draft"), Flag(r, "prerelease"),
            published, page is not null && page.StartsWith("https://", StringComparison.Ordinal) ? page : null,
            Opt(r, "target_commitish") ?? "", assets);
    }

    /// <summary>The newest release of a channel among listed ones — drafts are
    /// withheld, and a product's line before its floor is none of its business.</summary>
    public static string? Newest(IEnumerable<ListedRelease> list, string channel, Product product)
    {
        // Drafts, malformed tags and releases without this product's files are dropped before any
        // channel filter.
        var candidates = list
            .Where(r => !r.Draft && Versions.IsTagName(r.Tag) && Ships(r, product))
            .ToList();
        // "rc" takes any release-shaped tag, prerelease or not, while "stable" also needs the
        // prerelease flag unset and a stable track.
        IEnumerable<string> tags = channel switch
        {
            "nightly" => candidates.Where(r => Versions.TrackOf(r.Tag, product.FirstMajor) == "nightly")
                .Select(r => r.Tag),
            "rc" => candidates.Where(r => Versions.IsRelease(r.Tag, product.FirstMajor)).Select(r => r.Tag),
            "stable" => candidates
                .Where(r => !r.Prerelease && Versions.IsRelease(r.Tag, product.FirstMajor) &&
                            Versions.TrackOf(r.Tag, product.FirstMajor) == "stable").Select(r => r.Tag),
            _ => throw new ArgumentException($"Not a channel: {channel}", nameof(channel)),
        };
        // A linear scan for the maximum keeps the listing's order irrelevant; an empty channel
        // returns null.
        string? best = null;
        foreach (var tag in tags)
        {
            if (best is null || Versions.Newer(tag, best, product.FirstMajor))
            {
                best = tag;
            }
        }
        return best;
    }

    /// <summary>A release's signed manifest, against the listed release and
    /// sums file containing the files it names.</summary>
    public static ReleaseInfo Build(ListedRelease r, IReadOnlyDictionary<string, string> sums,
        Product product)
    {
        // ToDictionary throws on two assets with the same name, so a release with duplicate names
        // is refused outright.
        var assets = r.Assets.ToDictionary(a => a.Name, a => a, StringComparer.Ordinal);
        var none = new Dictionary<string, FileRef>();

        // The product's own files — its launcher's, or the game's — must be
        // there and be checked by the signed list; a file missing from either
        // is left out, so one missing file never blocks the others a release
        // also carries.
        if (product.Name == Product.Launcher.Name)
        {
            // The launcher's manifest fills only the launcher map; tools and builder stay empty.
            return new ReleaseInfo(product.Name, r.Tag, r.Commit, r.Published, r.Page,
                FilesByKey(LauncherKeys, p => LauncherFile(r.Tag, p), assets, sums), none, none);
        }

        var tools = new Dictionary<string, FileRef>(StringComparer.Ordinal);
        // tools.lock is offered only when it is both attached and named in the signed sums;
        // otherwise Tools stays empty.
        if (assets.TryGetValue(ToolsLock, out var locked) && sums.TryGetValue(ToolsLock, out var lockHash))
        {
            tools["windows-x64"] = new FileRef(locked.Url, lockHash, locked.Size);
        }
        return new ReleaseInfo(product.Name, r.Tag, r.Commit, r.Published, r.Page,
            none, tools, FilesByKey(null, p => BuilderFile(r.Tag, p), assets, sums));
    }

    /// <summary>A release file, its size and SHA-256 checked against what the
    /// release names.</summary>
    public static async Task<byte[]> FetchAsync(IFetcher fetcher, FileRef file, long max, CancellationToken cancel)
    {
        // The declared size is checked first so an oversized file is refused before any byte is
        // fetched.
        if (file.Size > max)
        {
            throw new InvalidDataException($"{file.Url} is larger than expected.");
        }
        // The declared size doubles as the download cap, so a server sending more than declared is
        // cut off mid-transfer.
        var bytes = await FetchUncheckedAsync(fetcher, file.Url, file.Size, cancel).ConfigureAwait(false);
        // Both checks are needed: size alone accepts altered bytes, and the hash is compared as
        // lowercase hex, so the sums file must hold lowercase digests.
        if (bytes.Length != file.Size || Convert.ToHexStringLower(SHA256.HashData(bytes)) != file.Sha256)
        {
            throw new InvalidDataException($"{file.Url} is not the file its release names (size or SHA-256).");
        }
        return bytes;
    }

    /// <summary>A file's bytes as they came, refused once they grow past
    /// <paramref name="max"/>.</summary>
    public static async Task<byte[]> FetchUncheckedAsync(IFetcher fetcher, string url, long max,
        CancellationToken cancel)
    {
        using var bytes = new MemoryStream();
        // The progress callback throws as soon as the running total passes max, aborting the
        // download instead of buffering an unbounded body.
        await fetcher.DownloadAsync(url, bytes, have =>
        {
            if (have > max)
            {
                throw new InvalidDataException($"{url} is larger than expected.");
            }
        }, cancel).ConfigureAwait(false);
        // The stream is copied out before disposal; the caller gets the bytes with no size or hash
        // checked.
        return bytes.ToArray();
    }

    /// <summary>The sums file's keys for the launcher's own files.</summary>
    public static readonly IReadOnlyList<string> LauncherKeys =
        new[] { "windows-x64", WindowsPortable, "linux-x64" };

    private static Dictionary<string, FileRef> FilesByKey(
        IEnumerable<string>? keys, Func<string, string> name,
        Dictionary<string, (string Name, string Url, long Size)> assets,
        IReadOnlyDictionary<string, string> sums)
    {
        var found = new Dictionary<string, FileRef>(StringComparer.Ordinal);
        // Without explicit keys, the portable ZIP is not looked up, so the game offers only the
        // setup and AppImage platforms.
        foreach (var key in keys ?? new[] { "windows-x64", "linux-x64" })
        {
            var file = name(key);
            // A file missing from the assets or the signed sums is skipped, not an error, so other
            // platforms stay available.
            if (assets.TryGetValue(file, out var a) && sums.TryGetValue(file, out var hash))
            {
                // Out-of-range sizes fail the whole release rather than being skipped.
                if (a.Size is < 0 or > MaxFile)
                {
                    throw new InvalidDataException($"{file}: a size out of range.");
                }
                found[key] = new FileRef(a.Url, hash, a.Size);
            }
        }
        return found;
    }

    /// <summary>What the launcher offers under a key, as GitHub names it.</summary>
    public static string LauncherFile(string version, string key) => key switch
    {
        "windows-x64" => $"timeLinkLauncher-{version}-windows-x64-setup.exe",
        WindowsPortable => $"timeLinkLauncher-{version}-windows-x64-portable.zip",
        _ => $"timeLinkLauncher-{version}-x86_64.AppImage",
    };

    /// <summary>The per-platform key this OS uses.</summary>
    public static string PlatformKey(Platform platform) => platform == Platform.Windows ? "windows-x64" : "linux-x64";

    /// <summary>What the game offers under a key, as GitHub names it.</summary>
    public static string BuilderFile(string version, string platform) =>
        platform == "windows-x64" ? $"timeLinkBuilder-{version}-windows-x64.zip" : $"timeLink-{version}-x86_64.AppImage";

    /// <summary>The file-name prefix a product's assets carry on GitHub.</summary>
    public static string FilePrefix(Product product) =>
        product.Name == Product.Launcher.Name ? "timeLinkLauncher-" : "timeLink";

    /// <summary>The file that lists the SHA-256 of every release file.</summary>
    public const string Sums = "SHA256SUMS";
    /// <summary>The signature over <see cref="Sums"/>.</summary>
    public const string Sig = "SHA256SUMS.sig";
    /// <summary>The builder's tool versions and checksums.</summary>
    public const string ToolsLock = "tools.lock";

    /// <summary>The manifest key for the Windows ZIP launcher.</summary>
    public const string WindowsPortable = "windows-x64-portable";
}
