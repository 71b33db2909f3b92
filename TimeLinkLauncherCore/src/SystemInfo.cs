using System.IO;

namespace TimeLinkLauncher.Core;

/// <summary>
/// How much of this machine the tips that depend on it may name.
/// </summary>
public static class SystemInfo
{
    /// <summary>The GPU vendor a machine's devices name, as one name everywhere they meet: the card's line, and the word a tip puts in a sentence to the player.</summary>
    public const string Nvidia = "NVIDIA", Amd = "AMD", Intel = "Intel";

    /// <summary>The machine's memory, in gigabytes, as the tips and the card put it.</summary>
    public static int MemoryGb() => (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0);

    /// <summary>The machine's processing units — <see cref="Environment.ProcessorCount"/>.</summary>
    public static int Threads() => Environment.ProcessorCount;

    /// <summary>The vendor a PCI vendor id names — what a device under <c>/sys/class/drm</c> says about who made it — or nothing for one not listed.</summary>
    public static string? VendorOf(string pciVendor) =>
        pciVendor.Trim().ToLowerInvariant() switch { "0x10de" => Nvidia, "0x1002" => Amd, "0x8086" => Intel, _ => null };

    /// <summary>The vendor a graphics card's name says it is — how Windows names them, where no vendor id is asked for — or nothing.</summary>
    public static string? VendorOfName(string deviceName)
    {
        // Matched anywhere in the name, ignoring case, checked NVIDIA, then AMD, then Intel.
        bool Has(string s) => deviceName.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (Has(Nvidia) || Has("GeForce") || Has("Quadro")) return Nvidia;
        if (Has(Amd) || Has("Radeon")) return Amd;
        return Has(Intel) ? Intel : null;
    }

    /// <summary>The vendors the machine's graphics cards are by — usually one, and zero where the probe finds none.</summary>
    public static IReadOnlyList<string> GpuVendors(Platform platform, string drm = "/sys/class/drm")
    {
        var vendors = new List<string>();
        if (platform != Platform.Linux) return vendors;
        try
        {
            // Sorted by name so the vendor order is the same on every run.
            foreach (var card in Directory.EnumerateDirectories(drm, "card*").Order(StringComparer.Ordinal))
            {
                // Only whole cards: a connector node under one names the vendor again.
                if (Path.GetFileName(card).Contains('-')) continue;
                var file = Path.Combine(card, "device", "vendor");
                if (!File.Exists(file)) continue;
                // The vendor file holds a hex id with a trailing newline, which VendorOf trims.
                var vendor = VendorOf(File.ReadAllText(file));
                // Two cards by one vendor list it once.
                if (vendor != null && !vendors.Contains(vendor)) vendors.Add(vendor);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return vendors;
    }
}
