namespace TimeLinkLauncher.Core;

/// <summary>One managed build, as builds.json keeps it.</summary>
public sealed class BuildEntry
{
    /// <summary>
    /// Strings start empty rather than null, so an entry read without them still has non-null text.
    /// </summary>
    public string Id { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Name { get; set; } = "";
    public string Channel { get; set; } = "";
    public bool Default { get; set; }
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset Updated { get; set; }
    /// <summary>
    /// The nullable members below may stay unset; null is distinct from an empty or false value.
    /// </summary>
    public string? Version { get; set; }
    public long? Bytes { get; set; }
    public string? Nup { get; set; }
    public string? Romfs { get; set; }
    public string? Exefs { get; set; }
    public bool? Dlss { get; set; }
    public bool? Fsr { get; set; }
}

/// <summary>builds.json itself: its format number and the builds.</summary>
public sealed class RegistryFile
{
    /// <summary>
    /// A new file starts at format 1 with an empty build list.
    /// </summary>
    public int Format { get; set; } = 1;
    public List<BuildEntry> Builds { get; set; } = [];
}
