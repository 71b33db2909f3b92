/*
 * Gathers the machine's OS, memory, CPU thread, disk and Vulkan GPU facts and grades them into one
 * traffic-light result with a translated summary and detail line. Check collects live values from
 * SystemInfo, Disk, a glibc probe and VulkanRequirements.Read, then passes them to Evaluate, which
 * takes plain values so it can be driven with any inputs. Read talks to the Vulkan loader through
 * native function pointers and returns null whenever it cannot answer, which Evaluate reports as
 * unknown rather than as a failure.
 */
using System.Runtime.InteropServices;

namespace TimeLinkLauncher.Core;

/// <summary>
/// Status is the grade, Summary a headline chosen by that grade, and Detail every collected finding
/// joined into one sentence.
/// </summary>
public sealed record RequirementResult(
    RequirementStatus Status,
    string Summary,
    string Detail);

/// <summary>Checks free builder resources and build prerequisites.</summary>
public static class SystemRequirements
{
    public const string Url = "https://launcher.example/docs/getting-started.md";

    /// <summary>
    /// Sorts each finding into met, limits, slower or unknown, and the worst non-empty bucket sets
    /// the status: limits gives Red, then slower Yellow, then unknown Gray, else Green. For
    /// example, 8 GB RAM with an unreadable thread count gives Yellow, since slower outranks
    /// unknown.
    /// </summary>
    public static RequirementResult Evaluate(
        bool supportedOs,
        int memoryGb,
        int threads,
        long? freeBytes,
        IReadOnlyList<GpuRequirement>? gpus)
    {
        var met = new List<string>();
        var limits = new List<string>();
        var slower = new List<string>();
        var unknown = new List<string>();
        if (!supportedOs)
            limits.Add(Tr.T("Requires 64-bit Windows 10/11 or Linux with glibc 2.35+"));
        if (memoryGb > 0)
            met.Add(Tr.F("{0} GB RAM", memoryGb));
        // Zero or negative memory means the probe failed, so it counts as unknown rather than as
        // too little.
        if (memoryGb <= 0)
            unknown.Add(Tr.T("RAM could not be checked"));
        else if (memoryGb < 16)
            slower.Add(Tr.T("16 GB RAM minimum"));
        if (threads <= 0)
            unknown.Add(Tr.T("CPU thread count could not be checked"));
        else if (threads < 6)
            slower.Add(Tr.F("{0} CPU threads; a 6-core CPU is suggested", threads));
        // 60L << 30 is 60 GiB; a folder with 32212254720 bytes free is shown as "30 GB free"
        // through the invariant "0.#" format.
        if (freeBytes is not null && freeBytes < 60L << 30)
            slower.Add(Tr.F("{0} GB free; about 60 GB needed for building",
                (freeBytes.Value / (double)(1L << 30)).ToString("0.#",
                    System.Globalization.CultureInfo.InvariantCulture)));
        else if (freeBytes is null)
            unknown.Add(Tr.T("Free disk space could not be checked"));
        // A null list means the probe failed and is only unknown, while an empty list or one
        // without a Vulkan 1.3 device is a hard limit and forces Red.
        if (gpus is null)
            unknown.Add(Tr.T("GPU support could not be checked; requires Vulkan 1.3 and 4 GB VRAM"));
        else if (!gpus.Any(static g => g.Vulkan13))
            limits.Add(Tr.T("No Vulkan 1.3 GPU found; check your graphics driver"));
        else
        {
            // Among Vulkan 1.3 devices the one with the highest Kind value wins, with ties going
            // to the higher DriverVersion; only that device is graded further.
            var gpu = gpus.Where(static g => g.Vulkan13)
                .OrderByDescending(static g => g.Kind).ThenByDescending(static g => g.DriverVersion)
                .First();
            met.Add("Vulkan 1.3");
            if (gpu.MemoryBytes > 0)
                met.Add(Tr.F("{0} GB VRAM", (gpu.MemoryBytes / (double)(1L << 30))
                    .ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
            if (gpu.MeshShaders == true)
                met.Add(Tr.T("Mesh shaders available"));
            // Zero bytes is treated as unreadable, matching the VRAM line above, which is only
            // added when the size is positive.
            if (gpu.MemoryBytes == 0)
                unknown.Add(Tr.T("GPU memory could not be checked"));
            else if (!AtLeastGb(gpu.MemoryBytes, 4))
                slower.Add(Tr.T("4 GB VRAM minimum; shared memory may differ"));
            else if (!AtLeastGb(gpu.MemoryBytes, 8))
                slower.Add(Tr.T("8 GB VRAM recommended"));
            // Mesh support has three states: false costs speed, while null only leaves it unknown.
            if (gpu.MeshShaders == false)
                slower.Add(Tr.T("No mesh shaders; using the slower compute fallback"));
            else if (gpu.MeshShaders is null)
                unknown.Add(Tr.T("Mesh shader support could not be checked"));
        }
        var status = limits.Count > 0 ? RequirementStatus.Red
            : slower.Count > 0 ? RequirementStatus.Yellow
            : unknown.Count > 0 ? RequirementStatus.Gray
            : RequirementStatus.Green;
        var summary = status switch
        {
            RequirementStatus.Red => Tr.T("Compatibility issue found"),
            RequirementStatus.Yellow => Tr.T("Limited hardware"),
            RequirementStatus.Gray => Tr.T("Some requirements are unknown"),
            _ => Tr.T("Checked requirements met")
        };
        // Findings are listed as met, then limits, slower and unknown; with every list empty the
        // detail is just the translated period.
        var reasons = string.Join(" · ", met.Concat(limits).Concat(slower).Concat(unknown));
        return new(status, summary,
            reasons + (reasons.EndsWith('.') || reasons.EndsWith('。') ? "" : Tr.T(".")));
    }

    /// <summary>
    /// Allows 256 MiB of slack so cards reporting slightly under a round size still pass: for 4 GB
    /// the threshold is 4294967296 − 268435456 = 4026531840 bytes, so a 3.8 GiB heap counts.
    /// </summary>
    private static bool AtLeastGb(ulong bytes, int gb) => bytes >= ((ulong)gb << 30) - (256ul << 20);

    /// <summary>
    /// The folder only feeds the free-space check; GlibcSupported is reached only on Linux, because
    /// the &amp;&amp; first requires x64 and the || stops at Windows 10 or later.
    /// </summary>
    public static RequirementResult Check(string folder)
    {
        var linux = OperatingSystem.IsLinux();
        return Evaluate(
            RuntimeInformation.OSArchitecture == Architecture.X64
                && (OperatingSystem.IsWindowsVersionAtLeast(10)
                    || (linux && GlibcSupported())),
            SystemInfo.MemoryGb(), SystemInfo.Threads(), Disk.FreeBytes(folder),
            VulkanRequirements.Read());
    }

    /// <summary>
    /// Reads the running glibc version string and needs at least 2.35; an unparsable string, a
    /// missing libc.so.6 or a missing symbol all give false.
    /// </summary>
    private static bool GlibcSupported()
    {
        try
        {
            return Version.TryParse(Marshal.PtrToStringAnsi(gnu_get_libc_version()),
                out var version) && version >= new Version(2, 35);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("libc.so.6")]
    private static extern nint gnu_get_libc_version();
}

/// <summary>
/// MeshShaders null means support was not determined, and a MemoryBytes of zero means no size was
/// found.
/// </summary>
public sealed record GpuRequirement(
    bool Vulkan13,
    ulong MemoryBytes,
    bool? MeshShaders = null,
    GpuKind Kind = GpuKind.Other,
    uint DriverVersion = 0);

internal static class VulkanRequirements
{
    /// <summary>
    /// Returns null when the loader, an export, instance creation or enumeration fails, so callers
    /// can tell unknown apart from an empty device list; the finally block releases each native
    /// resource whatever path is taken.
    /// </summary>
    public static IReadOnlyList<GpuRequirement>? Read()
    {
        var library = nint.Zero;
        nint instance = nint.Zero, block = nint.Zero, handles = nint.Zero, application = nint.Zero;
        Destroy? destroy = null;
        try
        {
            var loaded = NativeLibrary.TryLoad(OperatingSystem.IsWindows()
                ? "vulkan-1.dll" : "libvulkan.so.1", out library);
            if (!loaded) return null;
            var create = load<Create>("vkCreateInstance");
            destroy = load<Destroy>("vkDestroyInstance");
            var enumerate = load<Enumerate>("vkEnumeratePhysicalDevices");
            var properties = load<Properties>("vkGetPhysicalDeviceProperties");
            var memory = load<Properties>("vkGetPhysicalDeviceMemoryProperties");
            application = Marshal.AllocHGlobal(Marshal.SizeOf<ApplicationInfo>());
            Marshal.StructureToPtr(new ApplicationInfo
            {
                ApiVersion = 4198400u // VK_API_VERSION_1_1
            }, application, false);
            var info = new InstanceInfo { Type = 1u, Application = application };
            // First asks for an instance with application info requesting API 1.1; if that fails
            // it retries with no application info, and the feature query is then skipped, leaving
            // mesh support unknown.
            var v11 = create(ref info, nint.Zero, out instance) == 0;
            if (!v11)
            {
                info.Application = nint.Zero;
                if (create(ref info, nint.Zero, out instance) != 0) return null;
            }
            // The features entry point is looked up through the instance rather than as a library
            // export, and a zero pointer also leaves features2 null.
            var features = v11 ? load<GetProc>("vkGetInstanceProcAddr").Invoke(instance,
                "vkGetPhysicalDeviceFeatures2") : nint.Zero;
            var features2 = features == nint.Zero ? null
                : Marshal.GetDelegateForFunctionPointer<Properties>(features);
            uint count = 0;
            // The first call only fills count; more than 64 devices is refused so the handle
            // buffer stays bounded, and the second call fills the handles.
            if (enumerate(instance, ref count, nint.Zero) != 0 || count > 64) return null;
            handles = Marshal.AllocHGlobal((int)count * nint.Size);
            if (enumerate(instance, ref count, handles) != 0) return null;
            // One 4096-byte scratch block is reused for the properties, memory and feature queries
            // of every device, so each reading must finish before the next query overwrites it.
            block = Marshal.AllocHGlobal(4096);
            var result = new List<GpuRequirement>();
            for (var i = 0; i < count; i++)
            {
                var device = Marshal.ReadIntPtr(handles, i * nint.Size);
                properties(device, block);
                // Version, driver version and device type are read from offsets 0, 4 and 16 of
                // what the properties query wrote.
                var version = (uint)Marshal.ReadInt32(block);
                var driver = (uint)Marshal.ReadInt32(block, 4);
                var type = Marshal.ReadInt32(block, 16);
                if (type == 4) continue; // CPU/software adapters are not useful launch checks
                var kind = type switch
                {
                    1 => GpuKind.Integrated,
                    2 => GpuKind.Discrete,
                    _ => GpuKind.Other
                };
                memory(device, block);
                // The heap count sits at offset 260 and heaps start at 264, 16 bytes each with the
                // size first and flags at +8; the count is capped at 16 so reads stay inside the
                // block, and the largest heap with flag bit 0x1 set is kept.
                var heapCount = (uint)Marshal.ReadInt32(block, 260);
                ulong bytes = 0;
                for (var h = 0; h < Math.Min(heapCount, 16); h++)
                    if ((Marshal.ReadInt32(block, 264 + h * 16 + 8) & 0x1) != 0)
                        bytes = Math.Max(bytes, (ulong)Marshal.ReadInt64(block, 264 + h * 16));
                bool? mesh = null;
                if (features2 is not null)
                {
                    // The block is zeroed first because it still holds the memory properties, and
                    // the feature query only fills fields; stale bytes would read as enabled
                    // features.
                    Marshal.Copy(new byte[1024], 0, block, 1024);
                    Marshal.WriteInt32(block, 1000059000); // VK_STRUCTURE_TYPE_PHYSICAL_DEVICE_FEATURES_2
                    Marshal.WriteIntPtr(block, 8, block + 512); // pNext feature chain
                    Marshal.WriteInt32(block, 512, 1000328000); // mesh features
                    features2(device, block);
                    // Mesh support counts only when both 32-bit fields at offsets 528 and 532 of
                    // the chained structure are nonzero.
                    mesh = Marshal.ReadInt32(block, 528) != 0
                        && Marshal.ReadInt32(block, 532) != 0;
                }
                // Vulkan13 comes from comparing the reported API version against 4206592u.
                result.Add(new(version >= 4206592u, bytes, mesh, kind, driver));
            }
            return result;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or BadImageFormatException) { return null; }
        finally
        {
            if (application != nint.Zero) Marshal.FreeHGlobal(application);
            if (block != nint.Zero) Marshal.FreeHGlobal(block);
            if (handles != nint.Zero) Marshal.FreeHGlobal(handles);
            // The instance is destroyed before the library is freed, because destroy points into
            // that library.
            if (instance != nint.Zero && destroy is not null) destroy(instance, nint.Zero);
            if (library != nint.Zero) NativeLibrary.Free(library);
        }

        // GetExport throws EntryPointNotFoundException for a missing symbol, which the catch above
        // turns into null.
        T load<T>(string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int Create(ref InstanceInfo info, nint allocator, out nint instance);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void Destroy(nint instance, nint allocator);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int Enumerate(nint instance, ref uint count, nint devices);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void Properties(nint device, nint properties);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint GetProc(nint instance, [MarshalAs(UnmanagedType.LPStr)] string name);
    /// <summary>
    /// Field order mirrors the native structure, since a struct marshals its fields sequentially in
    /// declaration order.
    /// </summary>
    private struct ApplicationInfo
    {
        public uint Type;
        public nint Next;
        public nint Name;
        public uint Version;
        public nint Engine;
        public uint EngineVersion;
        public uint ApiVersion;
    }
    private struct InstanceInfo
    {
        public uint Type;
        public nint Next;
        public uint Flags;
        public nint Application;
        public uint LayerCount;
        public nint Layers;
        public uint ExtensionCount;
        public nint Extensions;
    }
}
