namespace TimeLinkLauncher.Interfaces;

public sealed record Pane(string Tag, bool IsIde);

public sealed record Tab(string Provider, IReadOnlyList<Pane> Panes);

public static class TimeLinkLauncherLib
{
    /// <summary>Tabs as "provider: tag,tag; provider: tag", a tag ending in * being an IDE pane.</summary>
    public const string TabsVariable = "TVTL_SMOKE_TABS";

    /// <summary>
    /// The tabs the variable lists, in its order and unset meaning none. Fast because nothing is
    /// looked up: repeats and tabs with no IDE pane are left for the caller to find.
    /// </summary>
    public static IReadOnlyList<Tab> ListTabsFast() =>
        (Environment.GetEnvironmentVariable(TabsVariable) ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(tab => tab.Split(':', 2, StringSplitOptions.TrimEntries))
            .Select(p => new Tab(p[0], p.ElementAtOrDefault(1)?
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(tag => new Pane(tag.TrimEnd('*'), tag.EndsWith('*')))
                .ToArray() ?? []))
            .ToArray();
}
