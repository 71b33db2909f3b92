namespace TimeLinkLauncher.Core;

/// <summary>How long this PC has actually been taking over a build. Fed one reading of the screen's clock after each line.</summary>
public sealed class BuildClock
{
    readonly int threads;
    readonly Dictionary<string, TimeSpan> started = [], taken = [], still = [];
    TimeSpan? first;           // when the build began
    TimeSpan last;             // the most recent reading - "what is left" is measured from it
    int seen;                  // how many eta lines had arrived at the last reading
    TimeSpan since;            // when the latest eta line was first seen

    /// <param name="threads">What the build tools take from the machine; 0 asks the OS.</param>
    public BuildClock(int threads = 0) => this.threads = threads > 0 ? threads : SystemInfo.Threads();

    /// <summary>One reading of the screen's clock. Records when an eta arrives, and when a step starts, sits at 0%, and finishes.</summary>
    public void Observe(BuildProgress p, TimeSpan now)
    {
        first ??= now;
        last = now;
        // A changed line count restarts the time since the compiler's eta was stated, even if the
        // value repeats.
        if (p.EtaLines != seen) { seen = p.EtaLines; since = now; }
        foreach (var s in p.Stages)
        {
            if (s.State == StageState.Running && !started.ContainsKey(s.Id)) started[s.Id] = now;
            // The last reading at which a running step was still at 0%.
            if (s.State == StageState.Running && Fraction(p, s) == 0) still[s.Id] = now;
            // A step is timed only once, and only if it was seen Running at some reading; one that
            // opened and closed between readings gets no time.
            if (s.State is StageState.Done or StageState.Skipped && started.TryGetValue(s.Id, out var startedAt) && !taken.ContainsKey(s.Id)) taken[s.Id] = now - startedAt;
        }
    }

    /// <summary>How long a step took, or, while it runs, how long it has been going.</summary>
    public TimeSpan? Of(string id) => taken.TryGetValue(id, out var v) ? v : started.TryGetValue(id, out var s) ? last - s : null;

    /// <summary>Overall time the build has been at it.</summary>
    public TimeSpan Elapsed => first is { } f ? last - f : TimeSpan.Zero;

    /// <summary>
    /// A step with no share reads as 0% done.
    /// </summary>
    static double Fraction(BuildProgress p, BuildStage s) => s.Weight <= 0 ? 0 : Math.Clamp((p.Overall - s.Start) / s.Weight, 0, 1);

    /// <summary>How this PC compares with the reference - finished steps' own seconds against what they were forecast. Until the measured steps are forecast at 30 seconds or more, the forecast stands.</summary>
    public double Pace(BuildProgress p)
    {
        double mine = 0, forecast = 0;
        // Download, kept steps and untimed steps are left out, since their time says nothing about
        // this PC's speed.
        foreach (var s in p.Stages)
            if (s.State == StageState.Done && s.Id != "download" && !s.Kept && taken.TryGetValue(s.Id, out var v)) { mine += v.TotalSeconds; forecast += BuildForecast.Seconds(s.Id, threads); }
        // Example: steps forecast at 200 seconds that took 300 give a pace of 1.5; the result
        // stays within 0.25 to 4.
        return forecast < 30 ? 1 : Math.Clamp(mine / forecast, 0.25, 4);
    }

    /// <summary>Estimated seconds left on this PC, 0 once finished. Steps not yet started count their forecast scaled by <see cref="Pace"/>; a running step is estimated from the compiler's eta or from its own progress.</summary>
    public double? SecondsLeft(BuildProgress p)
    {
        if (p.Finished) return 0;
        var pace = Pace(p);
        double left = 0;
        foreach (var s in p.Stages)
        {
            if (s.State is StageState.Done or StageState.Skipped) continue;
            var total = BuildForecast.Seconds(s.Id, threads) * pace;
            if (s.State != StageState.Running) { left += total; continue; }
            var ran = Of(s.Id) is { } o ? o.TotalSeconds : 0;
            var fraction = Fraction(p, s);
            // The compiler's eta counts down by the time since that line was first seen; a stale
            // eta goes to zero or below and is passed over.
            var own = s.Id == "compile" && p.Eta is { } e ? e - (last - since).TotalSeconds : 0;
            // For steps other than compile, time is measured from the last reading at 0%, so a
            // slow start does not count as progress.
            var progressing = s.Id != "compile" && still.TryGetValue(s.Id, out var at) ? (last - at).TotalSeconds : ran;
            if (own > 0) left += own;                                              // the compiler's own reading
            else if (fraction >= .10 && progressing >= 10) left += progressing / fraction * (1 - fraction); // extrapolate from what it has actually done
            else if (s.Id == "compile" && p.Eta is not null) left += total * .10;                 // the compiler's eta has run out
            else left += Math.Max(total - ran, total * .10);                       // too early to tell; the forecast stands
        }
        return left;
    }

    /// <summary>How long one step ought to take on this PC.</summary>
    public double? Estimate(BuildProgress p, BuildStage stage) => BuildForecast.Seconds(stage.Id, threads) * Pace(p);
}
