namespace TimeLinkLauncher.Core;

/// <summary>One step of make_game.py and the share of the bar it owns.</summary>
public sealed class BuildStage
{
    public string Id { get; }
    public string Title { get; }
    public StageState State { get; internal set; }

    /// <summary>A note on what the step actually did.</summary>
    public string? Note { get; internal set; }

    /// <summary>Set when a step found its work already done from an earlier run.</summary>
    public bool Kept { get; internal set; }

    /// <summary>Where this step's share of the bar begins, and how wide it is.</summary>
    internal double From, Size;
    public double Weight => Size;
    public double Start => From;

    internal BuildStage(string id, string title, double from, double size) => (Id, Title, From, Size) = (id, title, from, size);
}

/// <summary>Where a game install's build stands. One instance per install being built, fed the build's lines as they arrive; <see cref="Download"/> is the outlier, the launcher's own transfer rather than the tool's output.</summary>
public sealed class BuildProgress
{
    static readonly (string Id, string Title)[] Titles =
    [
        ("download", "Download the build tools"),
        ("read",     "Read your game files"),
        ("lift",     "Translate the game to PC code"),
        ("compile",  "Compile"),
        ("finish",   "Put the game together"),
        ("shaders",  "Prepare the shaders"),
    ];

    /// <summary>The lines that say a step found its work already done.</summary>
    static readonly (string Id, string Prefix)[] KeptLines =
    [
        ("read", "the game was read from this .nup before"),
        ("lift", "the game was translated with these tools before"),
    ];

    readonly List<BuildStage> stages;
    BuildStage? current;

    /// <param name="update">The folder already holds the game files; the read step reads those and counts as kept.</param>
    /// <param name="threads">How many threads the build tools will run; sizes each step's forecast.</param>
    public BuildProgress(bool download, bool shaders, bool update = false, int threads = BuildForecast.ReferenceThreads)
    {
        // Each step owns a share of the bar in proportion to its forecast seconds; a step the run does not do owns none.
        var included = Titles.Where(t => (download || t.Id != "download") && (shaders || t.Id != "shaders")).ToList();
        // The shares sum to 1 across the included steps. Example with 24 threads and neither
        // download nor shaders: 76+57+305+66 = 504 seconds, so compile owns 305/504, about 0.605
        // of the bar.
        var whole = included.Sum(t => BuildForecast.Seconds(t.Id, threads));
        var from = 0.0;
        stages = [];
        foreach (var (id, title) in included)
        {
            var size = BuildForecast.Seconds(id, threads) / whole;
            // An update run renames the read step and marks it kept from the start, so its time
            // never feeds the pace.
            stages.Add(new BuildStage(id, update && id == "read" ? "Read the game files kept in the folder" : title, from, size) { Kept = update && id == "read" });
            from += size;
        }
    }

    public IReadOnlyList<BuildStage> Stages => stages;

    /// <summary>Overall share of the build done, 0..1.</summary>
    public double Overall { get; private set; }
    public string? Current => current?.Id;

    /// <summary>Seconds the compiler last said remain.</summary>
    public double? Eta { get; private set; }
    public int EtaLines { get; private set; }

    /// <summary>How many files the compiler has to work through, out of how many in total.</summary>
    public int? FilesChanged { get; private set; }
    public int? FilesTotal { get; private set; }

    /// <summary>How many of those have come out compiled so far.</summary>
    public int FilesCompiled { get; private set; }

    public bool Finished { get; private set; }
    public string? Error { get; private set; }

    /// <summary>The folder the finished build announced.</summary>
    public string? Folder { get; private set; }

    /// <summary>
    /// Overall never moves backward; a late or repeated lower reading is ignored.
    /// </summary>
    void Set(double f) { f = Math.Clamp(f, 0, 1); if (f > Overall) Overall = f; }

    void Begin(string id)
    {
        var next = stages.FirstOrDefault(s => s.Id == id);
        // A stage id that is not in this run, such as shaders when they were left out, is ignored
        // and changes no state.
        if (next is null) return;
        if (current is not null && !ReferenceEquals(current, next) && current.State == StageState.Running)
            current.State = StageState.Done;
        // Steps before the new one that never announced themselves are closed as Done, so a
        // skipped announcement still leaves the list consistent; Skipped steps keep their state.
        foreach (var s in stages.TakeWhile(s => !ReferenceEquals(s, next)))
            if (s.State is StageState.Waiting or StageState.Running)
                s.State = StageState.Done;
        current = next;
        next.State = StageState.Running;
        Set(next.From);
    }

    /// <summary>The one bar the launcher draws for itself. A step opens the first time it is driven; <see cref="Overall"/> only moves forward.</summary>
    public void Download(double fraction)
    {
        var d = stages.FirstOrDefault(s => s.Id == "download");
        if (d is null) return;
        // Begin is skipped when download is already current so a Done download is not set back to
        // Running.
        if (!ReferenceEquals(current, d)) Begin("download");
        Set(d.From + d.Size * Math.Clamp(fraction, 0, 1));
        // Marking Done here is independent of Begin; a later Stage line also closes it if this
        // never arrives.
        if (fraction >= 1) d.State = StageState.Done;
    }

    /// <summary>Parses one line and applies it.</summary>
    public MakeGameLine Feed(string line)
    {
        var l = MakeGameProtocol.Parse(line);
        Apply(l);
        return l;
    }

    public void Apply(MakeGameLine line)
    {
        switch (line)
        {
            case MakeGameLine.Stage s:
                Begin(s.Id);
                break;
            case MakeGameLine.Progress p when current is not null:
                Set(current.From + current.Size * p.Fraction);
                break;
            case MakeGameLine.Plan pl:
                FilesChanged = pl.Changed; FilesTotal = pl.Total; FilesCompiled = 0;
                var c = stages.FirstOrDefault(s => s.Id == "compile");
                // Compile counts as kept when only part of the files need rebuilding, which keeps
                // it out of the pace.
                if (c is not null) c.Kept = pl.Changed < pl.Total;
                Note();
                break;
            case MakeGameLine.File f when f.Kind is "new" or "again":
                // Only "new" and "again" files count as compiled; other kinds are ignored.
                FilesCompiled++;
                Note();
                break;
            case MakeGameLine.Eta e:
                Eta = Math.Max(0, e.Seconds); EtaLines++;
                break;
            case MakeGameLine.Plain l when current is not null:
                foreach (var (id, text) in KeptLines)
                    if (current.Id == id && l.Text.StartsWith(text, StringComparison.Ordinal)) current.Kept = true;
                break;
            case MakeGameLine.NotPrepared np:
                var sh = stages.FirstOrDefault(s => s.Id == "shaders");
                if (sh is not null)
                {
                    sh.State = StageState.Skipped;
                    sh.Note = "Left to the game's first start: " + np.Reason;
                }
                break;
            case MakeGameLine.Done d:
                Folder = d.Folder;
                Complete();
                break;
            case MakeGameLine.Error e:
                Error = e.Text; // a step that was running is left waiting
                // Error only pauses the running step; Finished stays false and Overall keeps its
                // last value.
                if (current is { State: StageState.Running }) current.State = StageState.Waiting;
                break;
        }
    }

    void Note()
    {
        var c = stages.FirstOrDefault(s => s.Id == "compile");
        if (c is null || FilesChanged is not { } changed || FilesTotal is not { } total) return;
        // Example: 3 compiled of 40 changed out of 200 total reads "3 of 40 changed files"; 40 of
        // 40 reads "3 of 40 files".
        c.Note = changed == 0
            ? "Everything is already built"
            : changed >= total
                ? $"{FilesCompiled} of {changed} files"
                : $"{FilesCompiled} of {changed} changed files";
    }

    /// <summary>Closes every step. Shaders never started are left to the game's first start and marked skipped.</summary>
    public void Complete()
    {
        foreach (var s in stages)
            if (s.State != StageState.Skipped)
            {
                if (s.Id == "shaders" && s.State == StageState.Waiting)
                {
                    s.State = StageState.Skipped;
                    // ??= keeps a reason set earlier.
                    s.Note ??= "Left to the game's first start";
                }
                else s.State = StageState.Done;
            }
        current = null;
        Finished = true;
        // Overall is set directly, not through Set, so it reaches 1 even without progress lines.
        Overall = 1;
    }
}
