namespace TimeLinkLauncher.Core;

/// <summary>What taking a Hookshot profile's settings changed, for showing the player.</summary>
public sealed record HookshotSettingsCopy(string Source, string Target,
                                          IReadOnlyList<string> Files, string? Backup,
                                          IReadOnlyList<string> SkippedKeys,
                                          string? Language = null);
