namespace TimeLinkLauncher.Core;

/// <summary>
/// One launcher per data root: a named mutex on Windows and an exclusively opened lock file
/// elsewhere. A second start pokes the running one through a small file it watches.
/// </summary>
public sealed class InstanceLock : IDisposable
{
    public const string LockName = "launcher.lock";
    public const string PokeName = "launcher.show";

    private readonly Mutex? mutex;
    private readonly FileStream? file;

    private InstanceLock(Mutex? mutex, FileStream? file)
    {
        this.mutex = mutex;
        this.file = file;
    }

    /// <summary>
    /// The Windows mutex name for one root: the case-folded full path, hashed with SHA-256 and
    /// cut to 32 lowercase hex digits, under <c>Local\</c>.
    /// </summary>
    public static string MutexName(string root)
    {
        // Case-folded on purpose: C:\Tools and c:\tools are the same install on Windows.
        var folded = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).ToUpperInvariant();
        // Hashing keeps the name short and free of backslashes, which mutex names cannot contain
        // after the namespace prefix. The first 32 hex digits are 128 bits of the hash.
        return @"Local\TimeLinkLauncher-" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(folded))).Substring(0, 32);
    }

    /// <summary>Null when another launcher already holds the lock for this root.</summary>
    public static InstanceLock? TryAcquire(string root, Platform platform)
    {
        Directory.CreateDirectory(root);
        if (platform == Platform.Windows)
        {
            // With initiallyOwned false, WaitOne(0) decides ownership without blocking.
            var mutex = new Mutex(false, MutexName(root));
            try
            {
                if (mutex.WaitOne(0))
                {
                    return new(mutex, null);
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous owner died holding it; the lock is ours now.
                return new(mutex, null);
            }
            // Another process holds the mutex; our handle is closed so it does not keep the name
            // alive.
            mutex.Dispose();
            return null;
        }

        try
        {
            // FileShare.None makes a second open fail with IOException while the first holder
            // keeps the stream; the OS drops it when the process dies.
            var stream = new FileStream(Path.Combine(root, LockName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return new(null, stream);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the current time into the poke file, which the running launcher watches.
    /// </summary>
    public static void Poke(string root)
    {
        try
        {
            var path = Path.Combine(root, PokeName);
            // The atomic write lets the watcher see a whole timestamp; a changing value makes each
            // poke a real change.
            AtomicFile.Write(path, FormattableString.Invariant($"{DateTimeOffset.UtcNow:O}"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// While the returned watcher is alive, <paramref name="poked"/> runs on a watcher thread
    /// whenever the poke file is created, changed or renamed into place.
    /// </summary>
    public static IDisposable Watch(string root, Action poked)
    {
        var watcher = new FileSystemWatcher(root, PokeName)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
        };
        watcher.Created += (_, _) => poked();
        watcher.Changed += (_, _) => poked();
        watcher.Renamed += (_, e) =>
        {
            // The rename filter can also fire when the poke file is renamed away, so only arrivals
            // under the poke name count.
            if (e.Name == PokeName)
            {
                poked();
            }
        };
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    public void Dispose()
    {
        if (mutex != null)
        {
            try
            {
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            mutex.Dispose();
        }
        file?.Dispose();
    }
}
