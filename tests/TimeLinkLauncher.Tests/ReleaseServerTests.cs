using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TimeLinkLauncher.Tests;

/// <summary>The update check, through <see cref="Releases"/> and the program's own <see cref="HttpFetcher"/>,
/// against the stand-in release server (stubs/release_server) started on this machine over three releases.</summary>
public class ReleaseServerTests : IDisposable
{
    /// <summary>
    /// .NET on Linux reads SSL_CERT_FILE with the C library's getenv when it loads its trust store, and
    /// Environment.SetEnvironmentVariable does not reach that environment. So it is set there, once, as the test
    /// assembly loads and before any TLS in the process, to the certificate every stand-in of these tests makes
    /// and then reuses in one state folder. The other two variables are read by the program at each use.
    /// </summary>
    static readonly string State = Directory.CreateTempSubdirectory().FullName;

    [ModuleInitializer]
    internal static void TrustStandIn() => setenv("SSL_CERT_FILE", Path.Combine(State, "tls.pem"), 1);

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    static readonly string[] Tags = ["v0.1.0", "v0.2.0-rc.1", "nightly-17-0123abcd"];
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    Process? server;

    public ReleaseServerTests()
    {
        foreach (var tag in Tags)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, tag)).FullName,
                ReleaseManifest.BuilderFile(tag, "linux-x64")), "builder of " + tag);
    }

    public void Dispose()
    {
        server?.Kill();
        Environment.SetEnvironmentVariable(Product.ServerVariable, null);
    }

    /// <summary>The stand-in on a free port, the program pointed at it as its README says.</summary>
    async Task<Releases> ServeAsync()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(root, "stubs/release_server/release_server.py"), folder, "--state", State })
            start.ArgumentList.Add(a);
        server = Process.Start(start)!;
        var told = new TaskCompletionSource();
        server.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Split('=', 2) is ["export TIMELINK_LAUNCHER_SERVER", var url]) Environment.SetEnvironmentVariable(Product.ServerVariable, url);
            if (e.Data?.Split('=', 2) is ["export TIMELINK_LAUNCHER_TRUST", var pem]) Environment.SetEnvironmentVariable(ReleaseKeys.TrustVariable, pem);
            if (e.Data?.StartsWith("export SSL_CERT_FILE=") == true) told.TrySetResult();
        };
        server.BeginOutputReadLine();
        await told.Task.WaitAsync(TimeSpan.FromSeconds(20));
        return new Releases(new HttpFetcher(TimeSpan.FromSeconds(20)), Platform.Linux, ReleaseKeys.Current(), product: Product.TimeLink);
    }

    [Fact]
    public async Task TheCheckOffersTheNewestSignedReleaseOfEachChannel()
    {
        // More releases than GitHub's default page of thirty, each listed before v0.1.0.
        for (var i = 1; i <= 30; i++)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, $"v0.0.{i}-rc.1")).FullName,
                ReleaseManifest.BuilderFile($"v0.0.{i}-rc.1", "linux-x64")), "");
        Directory.SetLastWriteTimeUtc(Path.Combine(folder, "v0.1.0"), DateTime.UtcNow.AddDays(-1));
        var releases = await ServeAsync();
        var newest = await releases.ChannelsAsync(Versions.Channels);
        Assert.Null(releases.Unreachable);
        Assert.Null(releases.Problem);
        Assert.Equal(["v0.1.0", "v0.2.0-rc.1", "nightly-17-0123abcd"], Versions.Channels.Select(c => newest[c]?.Version));
        var builder = newest["stable"]!.Builder["linux-x64"];
        var bytes = File.ReadAllBytes(Path.Combine(folder, "v0.1.0", ReleaseManifest.BuilderFile("v0.1.0", "linux-x64")));
        Assert.Equal((Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.LongLength), (builder.Sha256, builder.Size));
    }

    [Fact]
    public async Task AReleaseWhoseSignatureDoesNotVerifyIsRefused()
    {
        File.WriteAllText(Path.Combine(folder, "v0.2.0-rc.1", ".bad-sig"), "");
        var releases = await ServeAsync();
        Assert.Null(await releases.ChannelAsync("rc"));
        Assert.Equal("The release's SHA256SUMS is not signed by a key this launcher trusts.", releases.Problem);
    }
}
