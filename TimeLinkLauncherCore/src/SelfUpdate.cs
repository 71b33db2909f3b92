using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace TimeLinkLauncher.Core;

/// <summary>The launcher's own update, tested against the versions of the real releases.</summary>
/// <remarks>The UI decides when to run things; these are the answers.</remarks>
public static class SelfUpdate
{
    /// <summary>The key CI writes each launcher's tag under.</summary>
    public const string TagKey = "TimeLinkTag";

    /// <summary>
    /// The argument asking a build to print what release it is: <see cref="CheckArgument"/>, then <see cref="CheckLine"/>, and leave
    /// without doing anything. The player never gives it — the launcher asks its own update to before saying it is done.
    /// </summary>
    public const string CheckArgument = "--self-check";

    /// <summary>
    /// Replace the launcher with the one it last moved aside, and say so.
    /// </summary>
    public const string RollbackArgument = "--rollback";

    /// <summary>
    /// The path of the launcher that was just replaced, for the copy this launcher restarts with: the processes below it cannot know the old
    /// paths, and must not offer to clean a file that is still running. Set for their own children only.
    /// </summary>
    public const string StartVariable = "TIMELINK_LAUNCHER_EXE";

    /// <summary>The release this launcher is, from CI's build by tag; "dev" when it was not given one.</summary>
    public static string OwnTag(Assembly? assembly = null) =>
        (assembly ?? Assembly.GetEntryAssembly())?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == TagKey)?.Value is { Length: > 0 } builtBy && Versions.IsTagName(builtBy)
            ? builtBy
            : "dev";

    /// <summary>The line it prints for <c>--self-check</c>, keyed to the tag the asset was named by.</summary>
    public static string CheckLine(string tag) => "TimeLinkLauncher " + tag;

    /// <summary>
    /// Which channel a built launcher reads its manifest from: the player's, recorded beside it, or the tag's own — which is where switching it off
    /// goes back to, and what an installer that asks no question gives. A channel that is not one falls back, too: reading a channel that does not
    /// exist could update a player onto a build nobody chose.
    /// </summary>
    public static string ChannelOf(string own, string? chosen) =>
        Versions.IsChannel(chosen) ? chosen! : Versions.TrackOf(own);

    /// <summary>
    /// Which version an offered one to apply is, when its release has a launcher for this build — else nothing. Refused, not rewritten, when the
    /// launcher is already that one, when the version would put this build back off whatever track it is on, or when the release is not the newest
    /// of the channel it was offered on: a slow CDN serving last night's banner must not be allowed to downgrade the day's launcher.
    /// </summary>
    /// <param name="channel">The channel the manifest was read on; null for no check.</param>
    public static string? UpdateTo(string own, ReleaseInfo? newest, Platform platform, string? channel = null, string? key = null)
    {
        // No offer, an offer naming this very version, or a release with no launcher for this
        // platform's key (or the key given) leaves nothing to apply.
        if (newest == null || newest.Version == own || !newest.Launcher.ContainsKey(key ?? ReleaseManifest.PlatformKey(platform)))
            return null;
        // Only a release tag or a nightly build updates itself; a dev build or anything else on
        // another track is never offered one.
        var track = Versions.TrackOf(own);
        if (!(Versions.IsRelease(own) || track == "nightly"))
            return null;
        // An offer read on a different channel than this build's track is taken whatever its
        // number, so switching channel can move a build sideways or back; rc read by a stable
        // build is the one exception and still has to be newer.
        if (channel is not null && channel != track && !(channel == "rc" && track == "stable"))
            return newest.Version;
        // On its own track the offer must be strictly newer, so a lagging manifest never moves
        // this launcher back.
        return Versions.Newer(newest.Version, own) ? newest.Version : null;
    }

    /// <summary>Whether an offered version is newer than this launcher; negative when this one is newer, 0 when they are the same.</summary>
    public static int Compare(string offered, string own) =>
        Versions.Newer(offered, own) ? 1 : Versions.Newer(own, offered) ? -1 : 0;

    /// <summary>
    /// The path this launcher itself is at: the caller's choice first, then the file the AppImage handed the process, then the process.
    /// </summary>
    public static string StartPath(Func<string, string?>? getenv = null, string? processPath = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;
        processPath ??= Environment.ProcessPath;
        // An empty variable counts as unset, so each source is tried in turn; with none at all the
        // bare program name is returned.
        return getenv(StartVariable) is { Length: > 0 } asked ? asked
            : getenv("APPIMAGE") is { Length: > 0 } appImage ? appImage
            : processPath ?? "TimeLinkLauncher";
    }

    /// <summary>
    /// The exe of this build — never the dotnet host it runs through, never the AppImage runtime (which is a different ELF), never a dev run's.
    /// What a downloaded launcher replaces.
    /// </summary>
    public static string? CurrentFile(Platform platform, Func<string, string?>? getenv = null, string? processPath = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;
        processPath ??= Environment.ProcessPath;
        if (platform == Platform.Linux)
        {
            // On Linux only an absolute APPIMAGE path is the replaceable file; a relative or
            // missing one means a run outside an AppImage, which has nothing to replace.
            var appImage = getenv("APPIMAGE");
            return appImage is { Length: > 0 } && appImage.StartsWith('/') ? appImage : null;
        }
        if (processPath is null) return null;
        // Splitting on both separators takes the file name whichever platform wrote the path.
        var name = processPath.Split('/', '\\')[^1];
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase) ? processPath : null;
    }

    /// <summary>
    /// Put back what a launcher that was cut short had set aside: its predecessor, when the swap happened between the two moves that set it aside
    /// and check it — a kill a writer's fsync can otherwise outwait — and whatever staging never reached. Returns what to tell the player, or
    /// nothing. Restore before cleanup, so a kill between the two never leaves this path empty.
    /// </summary>
    public static string? Recover(string current)
    {
        string? told = null;
        var aside = Backup(current);
        // Only when the launcher's own path is empty is the backup moved back; with a launcher
        // present the backup stays as the predecessor rollback reaches for.
        if (!File.Exists(current) && File.Exists(aside))
        {
            File.Move(aside, current);
            told = "The last update of the launcher was cut short; the launcher before it is back as " + Path.GetFileName(current) + ".";
        }

        // Staged and partial downloads are removed only after the restore above, so the path is
        // never left without a launcher.
        foreach (var left in new[] { Staged(current), Staged(current) + ".part", Staged(current) + ".zip.part" })
        {
            if (!File.Exists(left)) continue;
            File.Delete(left);
            told ??= "The files of an update cut short were removed.";
        }

        return told;
    }

    /// <summary>The file a leftover launcher stands for, if that is what this is.</summary>
    public static string? LeftoverOf(string file)
    {
        if (!file.EndsWith(".old", StringComparison.OrdinalIgnoreCase)
            && !file.EndsWith(".new", StringComparison.OrdinalIgnoreCase))
            return null;
        // Both suffixes are four characters long: "a.exe.old" stands for "a.exe".
        return file[..^4];
    }

    public static string Staged(string current) => current + ".new";
    public static string Backup(string current) => current + ".old";

    /// <summary>
    /// Download the file a release names beside this launcher and check it before anything replaces it, exactly as the manifest does
    /// for every download. A portable release's file is a zip archive holding the launcher: the archive is downloaded whole and the
    /// executable unpacked out of it. Throws if the file is not the one the release names.
    /// </summary>
    public static async Task<string> DownloadAsync(IFetcher fetcher, FileRef file, string current, Action<double>? progress = null, CancellationToken cancel = default, string? zipEntry = null)
    {
        var staged = Staged(current);
        // The full name, not a renamed stem: "a.old" and "a.AppImage.part" would land on one file and
        // the second writer would wait, forever, on a lock only the dead first one could release.
        // A portable launcher releases as a zip: the archive is downloaded and checked whole, and the
        // executable unpacked out of it beside the exe of the application that is running.
        var part = staged + (zipEntry is null ? ".part" : ".zip.part");
        try
        {
            using (var to = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Every chunk is checked against the release's size as it arrives, before the file
                // is complete.
                await fetcher.DownloadAsync(file.Url, to,
                    have =>
                    {
                        // A mirror that sends more than the size probed says is not the file the release named: refuse it where it is,
                        // not only once the finished file is checked. Endless bytes cannot exhaust the disk that way.
                        if (have > file.Size) throw new InvalidDataException("The new launcher is larger than its release says.");
                        // A zero-size release reports as finished instead of dividing by zero.
                        progress?.Invoke(file.Size == 0 ? 1d : (double)have / file.Size);
                    }, cancel).ConfigureAwait(false);
                // Flushed to disk before the check reads it back, so the hash is taken over what a
                // crash would leave.
                to.Flush(flushToDisk: true);
            }

            using (var check = File.OpenRead(part))
            {
                // Size and SHA-256 are both compared against the release; either mismatch throws
                // and the finally deletes the part file.
                if (check.Length != file.Size) throw new InvalidDataException("The new launcher is not the size its release says.");
                // Lowercase hex, so the manifest's hash must be written in lowercase to match.
                var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(check, cancel).ConfigureAwait(false));
                if (actual != file.Sha256) throw new InvalidDataException("The new launcher is not the file its release names (SHA-256).");
            }

            if (zipEntry is not null)
            {
                var unpacked = staged + ".part";
                try
                {
                    Unzip(part, zipEntry, unpacked);
                    // The unpacked file becomes the staged one only once it unpacked whole; the
                    // finally removes any half-written copy.
                    File.Move(unpacked, staged, overwrite: true);
                }
                finally { File.Delete(unpacked); }
                return staged;
            }

            // The download carries no execute bit, so it is given 0755 before it is staged; a
            // zip's entry keeps whatever mode it unpacked with.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(part, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            File.Move(part, staged, overwrite: true);
            return staged;
        }
        finally { File.Delete(part); }
    }

    /// <summary>
    /// Copy one entry out of a zip archive to <paramref name="to"/>, whole. The archive arrived checked whole, but an
    /// archive is still data a file claims things about: the one named entry may not be whole, and one that is not is
    /// not accepted. Only the entry is asked of it; its path is not followed anywhere.
    /// </summary>
    private static void Unzip(string zip, string entry, string to)
    {
        using var archive = ZipFile.OpenRead(zip);
        var inside = archive.Entries.FirstOrDefault(x => x.FullName == entry)
            ?? throw new InvalidDataException("The portable launcher's zip has no " + entry + ".");
        // An entry claiming more than 1 GiB is refused before anything is written.
        if (inside.Length > 1 << 30) throw new InvalidDataException("The portable launcher's " + entry + " is larger than any launcher.");
        using (var src = inside.Open())
        using (var dst = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            src.CopyTo(dst);
            dst.Flush(flushToDisk: true);
        }
        // The copied length is compared with the entry's declared one, so a truncated entry is not
        // accepted.
        if (new FileInfo(to).Length != inside.Length)
            throw new InvalidDataException("The portable launcher's " + entry + " did not unpack whole.");
    }

    /// <summary>
    /// Whether a built launcher says straight away that it is the release its asset says it is: the one thing a downloadable build must
    /// prove before it may go where the old one is. Nothing is downloaded; the file must be one the build can start. Bounded — a build
    /// that prints nothing and never finishes is killed, and is not it.
    /// </summary>
    public static async Task<bool> SelfCheckAsync(string staged, string tag, TimeSpan timeout)
    {
        var info = new ProcessStartInfo(staged) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(CheckArgument);
        // The check starts the payload's own build of the launcher, outside this launcher's AppImage environment.
        Toolchains.WithoutOurAppImage(info.Environment);
        using var cancel = new CancellationTokenSource(timeout);
        try
        {
            using var p = Process.Start(info);
            if (p == null) return false;
            using var kill = cancel.Token.Register(() => p.Kill(entireProcessTree: true));
            // Both streams are read while the process runs, so a full stderr pipe cannot block the
            // child before it exits.
            var output = p.StandardOutput.ReadToEndAsync(cancel.Token);
            var errors = p.StandardError.ReadToEndAsync(cancel.Token);
            await p.WaitForExitAsync(cancel.Token).ConfigureAwait(false);
            // Needs exit code 0 and one whole line equal to the check line for this tag, e.g.
            // "TimeLinkLauncher v1.2.0"; a timeout or a failed start counts as not passing.
            return p.ExitCode == 0 && (await output.ConfigureAwait(false)).Split('\n').Any(l => l.Trim() == CheckLine(tag));
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Replace the launcher with the file staged beside it, keeping the one this file is replacing where it can be found: from back to back moving
    /// staged to current leaves a momentary in which nothing at this path is a launcher at all, where presence is what running is; and the
    /// previous launcher is what the player reaches for when the new one is the problem.
    /// </summary>
    /// <param name="platform">Which rename the replace needs: on Linux the old file is copied aside instead of moved, because
    /// what is being replaced is the AppImage that is still running out of it.</param>
    public static void Swap(string current, string staged, Platform platform)
    {
        var aside = Backup(current);
        if (platform == Platform.Linux)
        {
            // The running AppImage is a squashfs mount: moving it away unmounts the
            // tree under the running process, which exits. So the old file is copied
            // aside first, and the new one is then moved over it.
            File.Copy(current, aside + ".part", overwrite: true);
            // Copied to a part file first and then renamed, so the backup is never a half-written
            // copy.
            File.Move(aside + ".part", aside, overwrite: true);
            File.Move(staged, current, overwrite: true);
            return;
        }
        File.Move(current, aside, overwrite: true);
        // Plain Move, not overwrite: if it fails with nothing at the path, the old launcher is
        // moved back and the error rethrown.
        try { File.Move(staged, current); }
        catch when (!File.Exists(current)) { File.Move(aside, current); throw; }
    }

    /// <summary>Replace the launcher with the one the last swap set aside, keeping this one aside the way the swap keeps a predecessor. Whether there was one to roll back to.</summary>
    public static bool Rollback(string current, Platform platform)
    {
        var aside = Backup(current);
        if (!File.Exists(aside)) return false;
        var rejected = current + ".rolledback";
        if (platform == Platform.Linux)
        {
            // Same rule as the swap: the running one is mounted where it is.
            File.Copy(current, rejected, overwrite: true);
            // The old one is copied aside rather than moved, because the running AppImage is
            // mounted from this file.
            File.Move(aside, current, overwrite: true);
            return true;
        }
        File.Move(current, rejected, overwrite: true);
        // If the restore fails and the path is left empty, the rejected launcher is put back, as
        // the swap does.
        try { File.Move(aside, current); }
        catch when (!File.Exists(current)) { File.Move(rejected, current); throw; }
        return true;
    }
}
