namespace TimeLinkLauncher.Core;

/// <summary>How long each step of make_game.py takes on the reference machine, in seconds.</summary>
public static class BuildForecast
{
    /// <summary>The thread count every number below was timed at.</summary>
    public const int ReferenceThreads = 24;

    /// <summary>Seconds per step at the reference thread count, and whether the step scales with threads.</summary>
    static readonly Dictionary<string, (double Second, bool ScalesWithThreads)> Reference = new()
    {
        ["download"] = (10, false),
        ["read"] = (76, false),
        ["lift"] = (57, true),
        ["compile"] = (305, true),
        ["finish"] = (66, false),
        ["shaders"] = (311, true),
    };

    /// <summary>The forecast seconds for a step at this thread count; steps that use threads scale with it.</summary>
    public static double Seconds(string stage, int threads)
    {
        // An unknown step forecasts zero seconds and so owns no share of the bar.
        if (!Reference.TryGetValue(stage, out var p)) return 0;
        // Threads are clamped to 1..256. Example: 12 threads gives compile 305 × (24/12)^0.85,
        // about 549 seconds; 48 threads about 169.
        return p.ScalesWithThreads ? p.Second * Math.Pow((double)ReferenceThreads / Math.Clamp(threads, 1, 256), 0.85) : p.Second;
    }

    /// <summary>What a whole build is predicted to take at this thread count.</summary>
    public static double Total(bool download, bool shaders, int threads) => new[] { "download", "read", "lift", "compile", "finish", "shaders" }
        .Where(id => (download || id != "download") && (shaders || id != "shaders")).Sum(id => Seconds(id, threads));
}
