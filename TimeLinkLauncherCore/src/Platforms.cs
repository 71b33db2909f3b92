using System;

namespace TimeLinkLauncher.Core;

/// <summary>Which platforms are supported, and what to call things on each. There are two, no version.</summary>
public static class Platforms {

	/// <summary>This computer's platform, the one actually running.</summary>
	public static Platform Current => OperatingSystem.IsWindows() ? Platform.Windows : Platform.Linux;

	/// <summary>The game's own executable on a platform.</summary>
	public static string GameExe(Platform platform) =>
		platform == Platform.Windows ? "timeLink.exe" : "timeLink";
}
