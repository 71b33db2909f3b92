namespace TimeLinkLauncher.Core;

/// <summary>The builders installed under the launcher home, one folder per release tag.</summary>
public sealed class Toolchains(string root, IFetcher fetcher)
{
    public sealed class Record { }

    public static void DeleteTree(string path) => throw new NotImplementedException();

    public static void WithoutOurAppImage(IDictionary<string, string?> env) => throw new NotImplementedException();

    public Toolchain? Find(string tag) => throw new NotImplementedException();

    public Task<Toolchain> InstallAppImageAsync(string tag, FileRef image, Func<string, string, CancellationToken, Task>? extract, Action<ToolchainProgress> progress, CancellationToken cancel) => throw new NotImplementedException();

    public Task<Toolchain> InstallAsync(PartsList list, Action<ToolchainProgress> progress, CancellationToken cancel) => throw new NotImplementedException();

    public void Prune(IEnumerable<string> versions) => throw new NotImplementedException();
}
