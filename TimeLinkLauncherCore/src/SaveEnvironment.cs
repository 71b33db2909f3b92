namespace TimeLinkLauncher.Core;

/// <summary>
/// The directories a save-sync program keeps its saves in, keyed by
/// <see cref="Platform"/>. Only Windows gets Windows paths; every other
/// platform gets the XDG data directory.
/// </summary>
public sealed record SaveEnvironment(Platform Platform, Func<string, string?> Getenv)
{
	/// <summary>The current environment on the current platform.</summary>
	public static SaveEnvironment Current() =>
		new(Platforms.Current, Environment.GetEnvironmentVariable);

	/// <summary>HOME, else USERPROFILE, else where the OS says the user's home is.</summary>
	private string Home =>
		Getenv("HOME") is { Length: > 0 } home
			? home
			: Getenv("USERPROFILE") is { Length: > 0 } profile
				? profile
				: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

	/// <summary>
	/// XDG_DATA_HOME wins when set and non-empty; an empty value counts as unset, so the fallback
	/// is HOME/.local/share, e.g. /home/u/.local/share.
	/// </summary>
	public string Data =>
		Getenv("XDG_DATA_HOME") is { Length: > 0 } data
			? data
			: Path.Combine(Home, ".local", "share");

	private string AppData =>
		Getenv("APPDATA") is { Length: > 0 } appData
			? appData
			: Path.Combine(Home, "AppData", "Roaming");

	/// <summary>
	/// Same rule as AppData: a non-empty LOCALAPPDATA wins, else Home\AppData\Local. The Windows
	/// backup root builds on it, so backups default to the local profile folder, not the roaming
	/// one.
	/// </summary>
	private string LocalAppData =>
		Getenv("LOCALAPPDATA") is { Length: > 0 } local
			? local
			: Path.Combine(Home, "AppData", "Local");

	/// <summary>
	/// Where this program keeps its backups of other programs' saves.
	/// Null: the platform's default.
	/// </summary>
	public string? BackupFolder { get; init; }

	/// <summary>
	/// Where the TimeLink keeps its data on Windows. Null: the default
	/// under AppData.
	/// </summary>
	public string? UserFolder { get; init; }

	/// <summary>Where this TimeLink's data lives.</summary>
	public string TimeLinkUser =>
		Path.GetFullPath(
			Platform == Platform.Windows
				? UserFolder ?? Path.Combine(AppData, "timeLink")
				: Path.Combine(Data, "timeLink"));

	/// <summary>The effective backup root, whatever chose it.</summary>
	public string BackupRoot =>
		BackupFolder
			?? (Platform == Platform.Windows
				? Path.Combine(LocalAppData, "timeLink", "oot-save-backups")
				: Path.Combine(Data, "timeLink", "save-backup"));

	/// <summary>
	/// Expand a program's folder patterns for the current platform against
	/// this environment's directories: {data}, {home}, {appdata} and
	/// {localappdata}, with '/' turned into the platform's separator and
	/// each result made a full path.
	/// </summary>
	public IReadOnlyList<string> FoldersOf(SaveProgram program) =>
		program.Folders.TryGetValue(Platform, out var templates)
			? templates
				.Select(t =>
					Path.GetFullPath(
						t.Replace("{data}", Data)
							.Replace("{home}", Home)
							.Replace("{appdata}", AppData)
							.Replace("{localappdata}", LocalAppData)
							.Replace('/', Path.DirectorySeparatorChar)))
				.ToList()
			: Array.Empty<string>();
}
