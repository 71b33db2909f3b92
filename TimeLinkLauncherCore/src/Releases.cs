using System.Text;
using System.Security.Cryptography;

namespace TimeLinkLauncher.Core;

/// <summary>
/// The launcher's way to ask GitHub what a channel offers and to fetch it,
/// nothing else. One listing is read for all asked channels; each release's
/// sums file and its signature are fetched and checked against the trusted
/// keys before any of its files is offered.
/// </summary>
public sealed class Releases(IFetcher fetcher, Platform platform, IReadOnlyList<ReleaseKey> keys,
    Func<TimeSpan, CancellationToken, Task>? delay = null, Product? product = null)
{
    /// <summary>The repository whose releases decide every answer.</summary>
    public const string Repo = "https://api.github.com/CydeVan/timeLink";
    /// <summary>Where someone without the launcher is sent by hand.</summary>
    public const string Page = "https://github.com/CydeVan/timeLink";
    /// <summary>The size limit for small files such as tools.lock.</summary>
    const long MaxSmall = 4L * 1024 * 1024;
    /// <summary>
    /// Kept as given; the same list is used for every signature check this instance makes.
    /// </summary>
    private readonly IReadOnlyList<ReleaseKey> keys = keys;
    /// <summary>
    /// Injectable so retries can be exercised without real waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delay = delay ?? Task.Delay;
    /// <summary>
    /// Written by TextAsync on each call and read right after it; concurrent calls would overwrite
    /// each other's reason.
    /// </summary>
    string? lastFailure;

    /// <summary>What moves the bytes.</summary>
    public IFetcher Fetcher { get; } = fetcher;
    /// <summary>The platform the answer is decided on.</summary>
    public Platform Platform { get; } = platform;

    /// <summary>The app whose releases these are — the game's by default, or
    /// the launcher's own, which is the same lookup against another product's
    /// assets.</summary>
    public Product Product { get; } = product ?? Product.TimeLink;

    /// <summary>Why a channel came up empty, in words for the person, when the
    /// listing itself worked but a release did not.</summary>
    public string? Problem { get; private set; }

    /// <summary>Why the listing could not be asked at all — kept apart from
    /// <see cref="Problem"/>, because one broke the whole answer and the other
    /// only one channel's.</summary>
    public string? Unreachable { get; private set; }

    /// <summary>
    /// Holds only releases that passed signature and sums checks; nothing is evicted, so one
    /// instance never rechecks a tag.
    /// </summary>
    private readonly Dictionary<string, ReleaseInfo> known = new(StringComparer.Ordinal);

    /// <summary>The releases the repository lists, all pages, drafts left out,
    /// each page's answer parsed by <see cref="ReleaseManifest"/>. Null with
    /// <see cref="Unreachable"/> set when the first page could not be read, and
    /// with <see cref="Problem"/> set when what came back was not a listing
    /// this launcher reads.</summary>
    public async Task<IReadOnlyList<ListedRelease>?> ListAsync(CancellationToken cancel = default)
    {
        // Both reasons are reset so a new listing never reports an earlier call's failure.
        Problem = null;
        Unreachable = null;
        var all = new List<ListedRelease>();
        // A listing is asked for 50 per page; a cap on the pages still
        // terminates on a server that never runs out of pages.
        for (var page = 1; page <= 20; page++)
        {
            var text = await TextAsync(ListUrl(page), tries: 2, cancel).ConfigureAwait(false);
            if (text is null)
            {
                // A later page failing keeps the pages already read instead of discarding the
                // whole listing.
                if (page > 1)
                {
                    break;
                }
                Unreachable = lastFailure;
                return null;
            }
            IReadOnlyList<ListedRelease> part;
            try
            {
                part = ReleaseManifest.ParseList(text);
            }
            catch (InvalidDataException e)
            {
                Problem = e.Message;
                return null;
            }
            // Drafts are removed here as well as in Newest, so callers of ListAsync never see
            // them.
            all.AddRange(part.Where(r => !r.Draft));
            // A short page means the last one; with 50 per page and 20 pages, at most 1000
            // releases are read.
            if (part.Count < 50)
            {
                break;
            }
        }
        return all;
    }

    /// <summary>The release a channel offers, or null with
    /// <see cref="Problem"/> or <see cref="Unreachable"/> saying why.</summary>
    public async Task<ReleaseInfo?> ChannelAsync(string channel, CancellationToken cancel = default) =>
        (await ChannelsAsync(new[] { channel }, cancel).ConfigureAwait(false))[channel];

    /// <summary>Every asked channel's newest release, one listing read for all
    /// of them. A release that fails its checks leaves its channel empty and
    /// says why in <see cref="Problem"/>; releases already checked are kept, so
    /// moving between channels downloads nothing twice.
    /// <see cref="Unreachable"/> distinguishes the listing coming back unread
    /// from a channel merely not answering.</summary>
    public async Task<IReadOnlyDictionary<string, ReleaseInfo?>> ChannelsAsync(
        IEnumerable<string> channels, CancellationToken cancel = default)
    {
        var wanted = channels.ToList();
        foreach (var channel in wanted)
        {
            if (!Versions.IsChannel(channel))
            {
                throw new ArgumentException($"Not a channel: {channel}", nameof(channels));
            }
        }
        // Duplicates collapse to one key, so each channel is resolved once.
        var answers = wanted.Distinct().ToDictionary(c => c, _ => default(ReleaseInfo?));
        var list = await ListAsync(cancel).ConfigureAwait(false);
        if (list is null)
        {
            return answers;
        }
        foreach (var channel in answers.Keys.ToList())
        {
            var tag = ReleaseManifest.Newest(list, channel, Product);
            if (tag is null)
            {
                continue;
            }
            try
            {
                // The listing entry is passed in so no extra per-tag request is made; the tag came
                // from this list, so First finds it.
                answers[channel] = await VersionAsync(tag, list.First(r => r.Tag == tag), cancel)
                    .ConfigureAwait(false);
            }
            catch (Exception e) when (e is InvalidDataException or FetchException)
            {
                // A later failing channel overwrites an earlier channel's message; only the last
                // reason is kept.
                Problem = e.Message;
            }
        }
        return answers;
    }

    /// <summary>The newest release of a channel, as its version.</summary>
    public async Task<string?> NewestAsync(string channel, CancellationToken cancel = default) =>
        (await ChannelAsync(channel, cancel).ConfigureAwait(false))?.Version;

    /// <summary>One release by name: its sums file, signature and assets,
    /// nothing else.</summary>
    public async Task<ReleaseInfo> VersionAsync(string tag, CancellationToken cancel = default)
    {
        // The cache is checked before the network, so a known tag needs no request.
        if (known.TryGetValue(tag, out var answered))
        {
            return answered;
        }
        var text = await TextAsync(VersionUrl(tag), 2, cancel).ConfigureAwait(false);
        if (text is null)
        {
            throw new FetchException($"GitHub has no {Product.Display} release {tag}, or did not answer." +
                (lastFailure is not null ? " " + lastFailure : ""));
        }
        // A tag lookup's answer goes through the same signed checks as a listing entry.
        return await VersionAsync(tag, ReleaseManifest.ParseOne(text), cancel).ConfigureAwait(false);
    }

    /// <summary>One release's signed manifest, from its listing entry. Cached,
    /// so checking a release's signature and sums happens once.</summary>
    private async Task<ReleaseInfo> VersionAsync(string tag, ListedRelease listed, CancellationToken cancel)
    {
        if (known.TryGetValue(tag, out var answered))
        {
            return answered;
        }
        // Guards against the API answering with a different release than the one asked for.
        if (listed.Tag != tag)
        {
            throw new InvalidDataException($"The release of {tag} is {listed.Tag}'s.");
        }
        if (listed.Draft)
        {
            throw new InvalidDataException($"{tag} is not published.");
        }
        // Nightly tracks are allowed alongside release tags, matching what Newest can return.
        if (Versions.TrackOf(tag, Product.FirstMajor) != "nightly" && !Versions.IsRelease(tag, Product.FirstMajor))
        {
            throw new InvalidDataException($"{tag} is not a version of {Product.Display}.");
        }
        var sumsAsset = listed.Assets.FirstOrDefault(a => a.Name == ReleaseManifest.Sums);
        var sigAsset = listed.Assets.FirstOrDefault(a => a.Name == ReleaseManifest.Sig);
        // Both files are required; a missing asset's default tuple has a null Url.
        if (sumsAsset.Url is null || sigAsset.Url is null)
        {
            throw new InvalidDataException($"{tag} has no signed {ReleaseManifest.Sums}.");
        }
        // The bytes exactly as GitHub sent them — the signature is over the
        // file, not over anything parsed out of it.
        var sumBytes = await ReleaseManifest.FetchUncheckedAsync(Fetcher, sumsAsset.Url, SignedSums.MaxBytes, cancel)
            .ConfigureAwait(false);
        // The signature is capped at 4096 bytes and decoded as ASCII text before verification.
        var sign = await ReleaseManifest.FetchUncheckedAsync(Fetcher, sigAsset.Url, 4096, cancel)
            .ConfigureAwait(false);
        // SignedSums.Open must succeed before Build runs, so no file is offered unless the sums
        // verify against the trusted keys.
        var info = ReleaseManifest.Build(listed, SignedSums.Open(sumBytes, Encoding.ASCII.GetString(sign), keys),
            Product);
        // Cached only after verification; a failed check leaves no entry, so the next call tries
        // again.
        known[tag] = info;
        return info;
    }

    /// <summary>The parts of the Windows builder: its ZIP and the tools the
    /// release's tools.lock lists. Windows only; the Linux builder is an
    /// AppImage fetched through <see cref="BuilderAsync"/>.</summary>
    public async Task<PartsList> ToolsListAsync(string tag, CancellationToken cancel = default)
    {
        var info = await VersionAsync(tag, cancel).ConfigureAwait(false);
        // The release is resolved before the platform check, so an unknown tag fails with its own
        // error first.
        if (Platform != Platform.Windows)
        {
            throw new InvalidOperationException("The Linux builder is an AppImage: BuilderAsync.");
        }
        if (!info.Builder.TryGetValue("windows-x64", out var zip))
        {
            throw new InvalidDataException($"{tag} has no Windows builder.");
        }
        if (!info.Tools.TryGetValue("windows-x64", out var locked))
        {
            throw new InvalidDataException($"{tag} has no {ReleaseManifest.ToolsLock}.");
        }
        // tools.lock is size-capped and hash-checked against the signed sums before its text is
        // parsed.
        var bytes = await ReleaseManifest.FetchAsync(Fetcher, locked, MaxSmall, cancel).ConfigureAwait(false);
        // The builder ZIP goes first, unpacked at the root, followed by the tools the lock lists.
        var parts = new List<Part> { new(zip.Sha256, zip.Size, ".", Url: zip.Url) };
        parts.AddRange(ToolsLock.Parse(Encoding.UTF8.GetString(bytes), "windows-x64"));
        return new PartsList(ListKind.Setup, tag, parts, ToolsLock.Run);
    }

    /// <summary>The builder file a release offers for this platform.</summary>
    public async Task<FileRef> BuilderAsync(string tag, CancellationToken cancel = default)
    {
        var info = await VersionAsync(tag, cancel).ConfigureAwait(false);
        if (!info.Builder.TryGetValue(ReleaseManifest.PlatformKey(Platform), out var file))
        {
            var key = ReleaseManifest.PlatformKey(Platform);
            throw new InvalidDataException($"{tag} has no builder for {key}.");
        }
        return file;
    }

    /// <summary>The repositories API's address of one page of the release
    /// listing.</summary>
    public string ListUrl(int page) => $"{Product.Api}/releases?per_page=50&page={page}";

    /// <summary>The repositories API's answer to one release by tag.</summary>
    public string VersionUrl(string tag)
    {
        // The tag is validated before it is appended to the URL path.
        if (!Versions.IsTagName(tag))
        {
            throw new ArgumentException($"Not a version name: {tag}", nameof(tag));
        }
        return Product.Api + "/releases/tags/" + tag;
    }

    /// <summary>One of GitHub's answers as text, retried while the failure is
    /// transient. Null when it never came or was not there; why is left in
    /// <c>lastFailure</c>.</summary>
    private async Task<string?> TextAsync(string url, int tries, CancellationToken cancel)
    {
        lastFailure = null;
        for (var attempt = 0; attempt < tries; attempt++)
        {
            try
            {
                // A successful answer returns at once, ending the retries.
                return await Fetcher.GetTextAsync(url, "application/json", cancel).ConfigureAwait(false);
            }
            catch (FetchException e) when (!e.Transient)
            {
                // A permanent failure such as a missing release is not retried.
                lastFailure = e.Message;
                return null;
            }
            catch (FetchException e)
            {
                lastFailure = e.Message;
                if (attempt + 1 < tries)
                {
                    // No delay after the last attempt, so a failure returns without waiting.
                    await delay(TimeSpan.FromSeconds(2), cancel).ConfigureAwait(false);
                }
            }
        }
        return null;
    }
}
