using System;
using System.IO;

namespace TimeLinkLauncher.Core;

// Folder is the release root; Run is the manifest `run` path, relative to it.
// Legacy split layout (TimeLink-Linux-x86_64): timeLinkBuilder/tools/{python,nx2/make_game.py,...}
// New launcher bundle:                          usr/share/timeLink/{python,nx2/make_game.py,...}
//                                                with libs in usr/lib/timeLink/
public sealed record Toolchain(
    string Tag, string Folder, ListKind Kind, string? Run)
{
    /// <summary>
    /// Any non-default Kind selects the bundled layout. For the legacy layout the directory part of
    /// Run is used, so Run "timeLinkBuilder/launch.sh" gives &lt;Folder&gt;/timeLinkBuilder/tools;
    /// a null Run falls back to the same timeLinkBuilder folder.
    /// </summary>
    public string ToolsRoot => Kind != default
        ? Path.Combine(Folder, "usr", "share", "timeLink")
        : Path.Combine(Folder, Path.GetDirectoryName(Run ?? "timeLinkBuilder/x")!.Replace('/', Path.DirectorySeparatorChar),
                       "tools");

    /// <summary>
    /// Computed from Folder alone, whatever the Kind.
    /// </summary>
    public string LibRoot => Path.Combine(Folder, "usr", "lib", "timeLink");

    // <tools root>/python/python.exe  (legacy layout) or usr/python/bin/python3 (launcher bundle).
    public string Python => Kind != default
        ? Path.Combine(Folder, "usr", "python", "bin", "python3")
        : Path.Combine(ToolsRoot, "python", "python.exe");

    // <tools root>/nx2/make_game.py  (the pack script).
    public string MakeGame => Path.Combine(ToolsRoot, "nx2", "make_game.py");
}
