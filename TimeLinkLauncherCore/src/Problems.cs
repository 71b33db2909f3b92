/*
 * Turns a build's error text or a game's log into a Problem with a headline, a detail and fix
 * buttons. FromBuild matches the text, ignoring case, against groups of phrases in a fixed order,
 * and falls back to an Unknown problem. FromLog reads every line once. It keeps the first crash
 * line and the last GPU name, and notes any lost device or missing mesh shaders. It then picks the
 * most specific problem, adds a driver fix for the card's maker and a short lowercase crash
 * signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TimeLinkLauncher.Core;

/// <summary>One thing the user can do about a problem, with what the button says.</summary>
public sealed record Fix(FixKind Kind, string Label, string? Link = null);

/// <summary>A diagnosis: what happened, in plain words, and what can be done about it.</summary>
public sealed record Problem(ProblemKind Kind, string Headline, string Detail, IReadOnlyList<Fix> Fixes, string? Signature = null);

/// <summary>
/// Turning what a log shows into what happened, by a built-in table of known failures.
/// </summary>
public static partial class Problems {

	/// <summary>The graphics card maker's driver page for a card's maker, or null when it is unknown.</summary>
	public static string? DriverPage(string? vendor) => vendor switch {
		"NVIDIA" => "https://www.nvidia.com/Download/index.aspx",
		"AMD" => "https://www.amd.com/en/support/download/drivers.html",
		"Intel" => "https://www.intel.com/content/www/us/en/download-center/home.html",
		_ => null,
	};

	/// <summary>
	/// With a maker that DriverPage knows, the button opens that maker's page; otherwise it is a
	/// fix of kind None with only a label and no link.
	/// </summary>
	static Fix DriverFix(string? vendor) => DriverPage(vendor) is {} page
		? new Fix(FixKind.DriverPage, Tr.N("Get the latest graphics driver"), page)
		: new Fix(FixKind.None, Tr.N("Update your graphics driver"));

	/// <summary>The build's own account of what went wrong, read once.</summary>
	public static Problem FromBuild(string why) {
		// A null reason is read as empty, so no phrase matches and the Unknown problem is
		// returned.
		string w = why ?? "";
		bool Has(string s) => w.Contains(s, StringComparison.OrdinalIgnoreCase);
		// The first matching group wins, so a text that mentions both the antivirus and a full
		// disk is reported as Antivirus.
		if (Has("antivirus most likely removed") || Has("a folder your antivirus allows"))
			return new Problem(ProblemKind.Antivirus, Tr.N("Your antivirus removed some of timeLink's files"),
				Tr.N("This is a false alarm: timeLink's build tools aren't signed, so some antivirus programs flag them. Restore the files from your antivirus's quarantine (Windows Security: Protection history) and allow timeLink's folder, then build again."),
				[BuildAgain]);
		if (Has("timeLink supports build"))
			return new Problem(ProblemKind.WrongGameVersion, Tr.N("These game files are a different version"),
				Tr.N("timeLink needs the game with update 2.0.0 installed (program 0400486024DEC000, update v131072). Pick the files of that version, or dump your game again with the update."),
				[new Fix(FixKind.PickOtherFiles, Tr.N("Pick other game files"))]);
		// && binds tighter than ||, so this matches "dump is incomplete" on its own, or "still
		// has" and "damaged file" together.
		if (Has("dump is incomplete") || Has("still has") && Has("damaged file"))
			return new Problem(ProblemKind.IncompleteDump, Tr.N("Your game dump is incomplete"),
				Tr.N("Some of the game's files are damaged or missing (a complete dump is about 23.8 GB). Dump the game again and build from the new dump."),
				[new Fix(FixKind.PickOtherFiles, Tr.N("Pick other game files"))]);
		if (Has("No space left") || Has("not enough space") || Has("disk full"))
			return new Problem(ProblemKind.DiskFull, Tr.N("The drive is full"),
				Tr.N("The build needs about 45 GB free while it runs. Free up space on that drive, or build to another drive."),
				[new Fix(FixKind.ChooseOtherFolder, Tr.N("Build to another folder")), BuildAgain]);
		if (Has("ran out of memory") || Has("MemoryError") || Has("out of memory"))
			return new Problem(ProblemKind.BuildMemory, Tr.N("Your PC ran out of memory while building"),
				Tr.N("Close other programs, or set Build memory lower in step 2's Advanced, then build again: what was built so far is kept."),
				[new Fix(FixKind.LowerBuildMemory, Tr.N("Use less memory")), BuildAgain]);
		return new Problem(ProblemKind.Unknown, Tr.N("The build stopped"),
			Tr.N("Something went wrong that timeLink doesn't recognise yet."), [BuildAgain]);
	}

	/// <summary>
	/// Group 1 is the hex exception code, group 2 is read or write, and group 3 is the token after
	/// "at", up to the next whitespace.
	/// </summary>
	[GeneratedRegex(@"CRASH: exception (0x[0-9a-fA-F]+) \((read|write)[^)]*\) at (\S+)")]
	private static partial Regex CrashLine();

	// The device line has "vk: device <n>: name, Vulkan ..." at the side, and the application line has
	// "vk: name, Vulkan ..." at the start: the negative look-ahead takes the latter.
	[GeneratedRegex(@"vk: (?!device \d+: )(.+?), Vulkan \d+\.\d+, driver ")]
	private static partial Regex GpuLine();

	public static Problem? FromLog(IEnumerable<string> lines, string? vendor = null) {
		// code and module come only from the first crash line, since later lines are not tested
		// once code is set; gpu is overwritten by each match, so the last one wins.
		string? code = null, module = null, gpu = null;
		bool lost = false, noMesh = false;
		foreach (string line in lines) {
			if (code == null) {
				var m = CrashLine().Match(line);
				if (m is { Success: true }) { code = m.Groups[1].Value.ToLowerInvariant(); module = m.Groups[3].Value; }
			}
			var g = GpuLine().Match(line);
			if (g is { Success: true }) gpu = g.Groups[1].Value;
			if (line.Contains("device lost", StringComparison.OrdinalIgnoreCase) || line.Contains("VK_ERROR_DEVICE_LOST", StringComparison.Ordinal))
				lost = true;
			if (line.Contains("this GPU has no mesh shaders", StringComparison.Ordinal))
				noMesh = true;
		}
		// A GPU name found in the log replaces whatever vendor the caller passed in.
		if (gpu != null) vendor = SystemInfo.VendorOfName(gpu);
		// With no crash line and no lost device there is nothing to report, so null comes back
		// even if the mesh-shader line appeared.
		if (!lost && code == null) return null;
		// Missing mesh shaders are checked before a lost device, which then shows only in the
		// signature.
		if (noMesh)
			return new Problem(ProblemKind.NoMeshShaders, Tr.N("Your graphics card can't draw this game"),
				Tr.N("It, or its driver, has no mesh shaders, which the game needs. An NVIDIA RTX 20 series or newer, an AMD Radeon RX 6000 or newer, or an Intel Arc card can. If your card is one of those, update its driver."),
				[DriverFix(vendor)],
				Signature(code, module, lost ? "device lost" : null));
		if (lost)
			return new Problem(ProblemKind.GpuLost, Tr.N("The graphics driver stopped responding"),
				Tr.N("This is often fixed by the latest graphics driver."),
				[DriverFix(vendor)],
				Signature(code, module, "device lost"));
		return new Problem(ProblemKind.GameCrashed, Tr.N("The game closed unexpectedly"),
			Tr.N("If it happens again at the same place, the latest graphics driver is worth a try."),
			[DriverFix(vendor)],
			Signature(code, module, null));
	}

	// Lower case only; from a path, just the file name.
	static string Signature(string? code, string? module, string? what) {
		// Backslashes become slashes first, so GetFileName strips Windows paths on any platform:
		// "C:\game\timeLink.exe" gives "timeLink.exe".
		string file = module == null ? "" : Path.GetFileName(module.Replace('\\', '/'));
		// Null and empty parts are dropped, so the join has no double spaces: code 0xc0000005,
		// file timeLink.exe and "device lost" give "0xc0000005 timelink.exe device lost".
		IEnumerable<string> parts = new[] { code, file.Length > 0 ? file : null, what }.Where(p => !string.IsNullOrEmpty(p))!;
		return string.Join(" ", parts).Trim().ToLower(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A single Fix instance, reused by every build problem that offers to build again.
	/// </summary>
	static readonly Fix BuildAgain = new(FixKind.BuildAgain, Tr.N("Build again"));
}
