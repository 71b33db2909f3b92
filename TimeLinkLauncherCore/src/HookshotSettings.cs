/*
 * Reads a Hookshot game folder's hookshot_options.ini and language.txt, keeps only the settings
 * whose names and values pass fixed checks, and writes them into a timeLink install as
 * timeLink_options.ini and language.txt. Load parses and filters the source. Import then validates
 * the folders, reads the target's current files, merges the options into any existing options
 * text, and refuses to replace non-empty files without overwrite or while listed programs run.
 * Before writing, it backs up the prior files, writes each output atomically, and on a write
 * failure tries to put every output path back as it was. Every refusal is raised as a SaveFailure
 * carrying a SaveRefusal kind.
 */
namespace TimeLinkLauncher.Core;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>What an installer-validated Hookshot settings folder holds.</summary>
public static class HookshotSettings
{
    /// <summary>
    /// ReadFile refuses anything over 65536 bytes, so no settings file is ever read into memory
    /// beyond that size.
    /// </summary>
    public const int MaxFileSize = 64 * 1024;
    /// <summary>
    /// The second argument makes decoding throw on invalid bytes, which Text turns into a "not
    /// UTF-8" refusal instead of silently substituting characters.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Folder equality in Import follows the platform: case-insensitive on Windows, exact
    /// elsewhere.
    /// </summary>
    static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// These are the only file names Import can write into the target, and the only ones read back
    /// as prior contents and backed up.
    /// </summary>
    static readonly string[] TargetFiles = ["timeLink_options.ini", "language.txt"];
    /// <summary>
    /// pad_ settings may name only these buttons; key_ settings may name these or the movement and
    /// camera names added below.
    /// </summary>
    static readonly HashSet<string> Buttons = new(
        "a b x y ls rs l r zl zr plus minus left up right down".Split(' '), StringComparer.Ordinal);
    static readonly HashSet<string> Keys = new(Buttons.Concat(
        "move_up move_down move_left move_right cam_up cam_down cam_left cam_right".Split(' ')), StringComparer.Ordinal);
    /// <summary>
    /// A setting name must start with a lowercase letter and be at most 64 characters of lowercase
    /// letters, digits, '_' or '-'; any other name makes Load refuse the whole file.
    /// </summary>
    static readonly Regex KeyName = new("^[a-z][a-z0-9_-]{0,63}$", RegexOptions.CultureInvariant);

    static string Folder(string path, bool mustExist = true)
    {
        // The path is resolved through Saves.Real before checks. With mustExist false, a missing
        // folder passes, but a path that names an existing file is still refused.
        var folder = Saves.Real(path);
        if (mustExist && !Directory.Exists(folder))
            throw new SaveFailure("No game folder at " + path + ".", SaveRefusal.Other);
        if (File.Exists(folder))
            throw new SaveFailure($"{path} is a file, not a folder. Nothing was copied.", SaveRefusal.Other);
        return folder;
    }

    // One file is refused whole as anything but a file: a link would make Overwrite destroy an
    // unrelated file through it, and a folder cannot be read whole.
    static byte[]? ReadFile(string path, bool emptyOk = false)
    {
        var info = new FileInfo(path);
        if (info.LinkTarget is not null ||
            info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new SaveFailure(info.Name + " is a link: nothing was copied.", SaveRefusal.Other);
        if (Directory.Exists(path))
            throw new SaveFailure(info.Name + " is a folder, not a settings file.", SaveRefusal.Other);
        if (!info.Exists)
            return null;
        // Missing files return null above, so only existing files reach this check. Source files
        // must be non-empty, while target files are read with emptyOk so an empty prior file comes
        // back as zero bytes.
        if ((info.Length == 0 && !emptyOk) || info.Length > MaxFileSize)
            throw new SaveFailure(info.Name + " is empty or too large to be a settings file.", SaveRefusal.Other);

        return File.ReadAllBytes(path);
    }

    static string Text(byte[] bytes, string name)
    {
        try
        {
            // TrimStart removes every leading byte-order mark. Any control character other than
            // CR, LF or tab refuses the file.
            var text = Utf8.GetString(bytes).TrimStart('\uFEFF');
            if (text.Any(c => c == 0 || char.IsControl(c) && c is not '\r' and not '\n' and not '\t'))
                throw new SaveFailure(name + " contains invalid text.", SaveRefusal.Other);
            return text;
        }
        catch (DecoderFallbackException)
        {
            throw new SaveFailure(name + " is not UTF-8 text.", SaveRefusal.Other);
        }
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -1" parses as -1
    /// before the inclusive range check.
    /// </summary>
    static bool Integer(string value, int min, int max) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) &&
        n >= min && n <= max;

    /// <summary>
    /// Accepts a preset index 0–5, "0x0", or a WxH size that, after rounding, is at least 640x360,
    /// within the pixel cap, and has an aspect between 5:4 and 48:9.
    /// </summary>
    static bool OutputSize(string value)
    {
        if (Integer(value, 0, 5))
            return true;

        var parts = value.Split('x','X');
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], out var width) || !int.TryParse(parts[1], out var height))
            return false;
        if (width == 0 && height == 0)
            return true;

        // Both sides round down to a multiple of 8 before the checks. For example, "1927x1080"
        // becomes 1920x1080: 1920*4=7680 ≥ 1080*5=5400 and 1920*9=17280 ≤ 1080*48=51840, so it is
        // accepted.
        width &= ~7;
        height &= ~7;
        return width >= 640 && height >= 360 &&
               (long)width * height <= 14745600L && width * 4L >= height * 5L &&
               width * 9L <= height * 48L;
    }

    /// <summary>
    /// Lists the files Import would write for that folder. It throws the same refusals Load does
    /// when nothing usable is found.
    /// </summary>
    public static IReadOnlyList<string> FilesIn(string gameFolder) => Load(Folder(gameFolder)).Files;
    /// <summary>
    /// When set, it is invoked with each output name just before that file is written, so an
    /// IOException thrown from it drives the restore path below.
    /// </summary>
    internal static Action<string>? Fault { get; set; }

    /// <summary>
    /// Copies the settings into a timeLink install, merging timeLink's options file with its own
    /// and backing the target's prior files up before replacing them.
    /// </summary>
    public static HookshotSettingsCopy Import(
        string sourceGameFolder, string targetGameFolder, string backupRoot, bool overwrite,
        bool dryRun = false, Func<IReadOnlyList<string>>? running = null, Func<DateTime>? now = null,
        string? optionsFile = null)
    {
        var source = Folder(sourceGameFolder);
        var target = Folder(targetGameFolder);
        // Import refuses to copy a folder onto itself, since the target would then be both read
        // and overwritten.
        if (source.Equals(target, Comparison))
            throw new SaveFailure("The Hookshot and timeLink game folders must differ.", SaveRefusal.Other);

        var found = Load(source);
        // By default, both outputs go into the target folder. An explicit optionsFile redirects
        // only the options output to that full path.
        var paths = TargetFiles.ToDictionary(n => n, n => Path.Combine(target, n), StringComparer.Ordinal);
        // A current install writes its options to a separate file, alongside Hookshot's own.
        if (optionsFile is not null)
            paths["timeLink_options.ini"] = Path.GetFullPath(optionsFile);
        // Existing target files are read with emptyOk. A link or folder at either path refuses the
        // import before anything is written, and missing files are left out of previous.
        var previous = TargetFiles.Select(n => (n, bytes: ReadFile(paths[n], true)))
            .Where(f => f.bytes is not null).ToDictionary(f => f.n, f => f.bytes!, StringComparer.Ordinal);

        var outputs = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        if (found.Options is not null)
        {
            // The target's current options text, if present, is decoded and validated, so a
            // non-UTF-8 target file also refuses the import.
            var existing = previous.TryGetValue("timeLink_options.ini", out var old)
                ? Text(old, "timeLink_options.ini") : null;
            outputs.Add("timeLink_options.ini", Utf8.GetBytes(Merge(existing, found.Options)));
        }

        if (found.Language is not null)
            outputs.Add("language.txt", Utf8.GetBytes(found.Language + "\n"));

        // Only outputs that would land on a non-empty existing file count as replacing. A missing
        // or empty target file needs neither overwrite nor a backup.
        var replacing = outputs.Keys.Any(n => previous.TryGetValue(n, out var bytes) && bytes.Length > 0);
        // A dry run skips this refusal and the running-program check, but it still resolves the
        // backup location and validates it below.
        if (!dryRun && replacing && !overwrite)
            throw new SaveFailure("timeLink already has settings there. Back them up and replace them, or keep them.",
                SaveRefusal.Exists);

        if (!dryRun)
        {
            // Without an injected check, this asks Saves.Running for the current platform. Any
            // non-empty list refuses and carries the program names.
            var runningPrograms = (running ?? (() => Saves.Running(Platforms.Current)))();
            if (runningPrograms is { Count: > 0 })
                throw new SaveFailure("Close " + string.Join(" and ", runningPrograms) + " before importing settings.",
                    SaveRefusal.Running, runningPrograms);
        }

        // The backup root may not exist yet, but it must not be a file.
        backupRoot = Folder(backupRoot, false);
        var backup = Saves.NewBackup(backupRoot, "hookshot-settings", (now ?? (() => DateTime.Now))());
        // The backup must not sit inside either game folder.
        if (Saves.Inside(source, backup) || Saves.Inside(target, backup))
            throw new SaveFailure("Choose a backup folder outside both game folders.", SaveRefusal.Other);

        // The result names a backup only when something is being replaced, which also selects the
        // failure message further down.
        var result = new HookshotSettingsCopy(source, target, [.. outputs.Keys], replacing ? backup : null,
            found.Skipped, found.Language);
        if (dryRun)
            return result;

        if (replacing)
        {
            try
            {
                // Every existing target file is backed up, including one that no output replaces.
                // A backup failure stops the import before any target file changes.
                foreach (var (name, bytes) in previous)
                    AtomicFile.Write(Path.Combine(backup, name), bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new SaveFailure($"The settings could not be backed up ({ex.Message}). Nothing was copied.",
                    SaveRefusal.Other);
            }
        }

        try
        {
            // Outputs are written one at a time. A failure partway through leaves earlier files
            // already replaced, which the catch below undoes.
            foreach (var (name, bytes) in outputs)
            {
                Fault?.Invoke(name);
                AtomicFile.Write(paths[name], bytes);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var safety = true;
            // Each output path is restored to its prior bytes or deleted if it did not exist,
            // including outputs not yet written. Any restore failure clears safety.
            foreach (var name in outputs.Keys)
            {
                try
                {
                    if (previous.TryGetValue(name, out var bytes)) AtomicFile.Write(paths[name], bytes);
                    else File.Delete(paths[name]);
                }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
                {
                    safety = false;
                }
            }
            // Without a backup, nothing was replaced, so leftover files can only be new ones. With
            // a backup, the prior files can be recovered from it.
            var safepoint = result.Backup is null
                ? "New, incomplete settings may remain in " + target + ". Remove those imported files before retrying."
                : "Restore them from the backup.";

            throw new SaveFailure(safety
                ? $"The settings could not be imported ({ex.Message}). timeLink's settings are as they were."
                : $"The settings could not be imported or fully restored ({ex.Message}). {safepoint}",
                SaveRefusal.Other, null, result.Backup);
        }
        return result;
    }

    internal static string Merge(string? existing, IReadOnlyList<(string Name, string Value)> imported)
    {
        var values = imported.ToDictionary(kv => kv.Name, kv => kv.Value, StringComparer.Ordinal);
        // The existing file's line ending is kept: CRLF if it contains any, otherwise LF, which is
        // also used when there is no existing text.
        var newline = existing?.Contains("\r\n") == true ? "\r\n" : "\n";
        var lines = (existing ?? "").Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // Splitting text that ends in a newline yields a final empty entry. It is dropped here so
        // the join below does not add a blank line.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);

        var had = -1;
        foreach (var line in lines)
            if (Line(line) is ("options_version", var v)) had = OptionsVersion(v);
        var now = values.TryGetValue("options_version", out var version) ? OptionsVersion(version) : -1;
        // An existing migrated setting is dropped when the two versions fall on different sides of
        // its version and the import does not supply it. For example, had=2 and now=4 drop key_y
        // and key_zl (3) and descriptor_reuse (4), but keep game_speed (0).
        var replaced = Migrated
            .Where(m => !values.ContainsKey(m.Name) && (had < m.Version) != (now < m.Version))
            .Select(m => m.Name).ToHashSet(StringComparer.Ordinal);
        // If the import has no version, the existing version line is removed rather than left
        // describing the merged settings.
        if (now < 0) replaced.Add("options_version");

        var output = new List<string>();
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            // Comments, blank lines and lines without a name stay in place. Imported names are
            // rewritten where they already occur, and every other existing setting is kept as is.
            if (Line(line).Name is not {} name) { output.Add(line); continue; }
            if (replaced.Contains(name)) continue;
            if (!values.TryGetValue(name, out var replacement)) { output.Add(line); continue; }
            output.Add(name + "=" + replacement);
            done.Add(name);
        }
        // Imported settings not already placed are appended in the order Load kept them.
        foreach (var (name, value) in imported)
            if (!done.Contains(name)) output.Add(name + "=" + value);
        return string.Join(newline, output) + newline;
    }

    static int OptionsVersion(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    static (string? Name, string Value) Line(string line)
    {
        var trimmed = line.Trim();
        // A line is no setting when it is blank, starts with '#' or ';', or has no '=' after at
        // least one character. Name and value are both trimmed.
        return trimmed.Length == 0 || trimmed[0] is '#' or ';' || trimmed.IndexOf('=') is var equal && equal <= 0
            ? (null, "") : (trimmed[..equal].Trim(), trimmed[(equal + 1)..].Trim());
    }

    /// <summary>
    /// Inclusive bounds for numeric settings. A value outside its range puts the name in skipped
    /// rather than refusing the file.
    /// </summary>
    static readonly Dictionary<string, (int Min, int Max)> Ranges = new(StringComparer.Ordinal)
    {
        ["quality_preset"] = (0, 5), ["fullscreen"] = (0, 1), ["gpu_device"] = (0, 8), ["frame_generation"] = (0, 8),
        ["frame_pacing"] = (0, 1), ["frame_rate_cap"] = (0, 5), ["hdr"] = (0, 2), ["hdr_paper_white"] = (80, 400),
        ["hdr_peak_brightness"] = (400, 4000), ["nvidia_reflex"] = (0, 2), ["amd_anti-lag_2"] = (0, 1), ["dlss"] = (0, 5),
        ["dlss_model"] = (0, 3), ["resolution"] = (0, 9), ["dynamic_resolution"] = (0, 1), ["upscaling"] = (0, 2),
        ["sharpness"] = (0, 100), ["anisotropic_filtering"] = (0, 4), ["handheld_profile"] = (0, 1), ["ultrawide"] = (0, 1),
        ["ultrawide_menus"] = (0, 2), ["robust_buffers"] = (0, 2), ["volume"] = (0, 100), ["mute_in_background"] = (0, 1),
        ["audio_output"] = (0, 2), ["fps_counter"] = (0, 1), ["menu_size"] = (0, 3), ["game_speed"] = (0, 1),
        ["text_speed"] = (0, 3), ["text_size"] = (0, 4), ["microphone"] = (0, 18), ["discord_status"] = (0, 1),
        ["controller_in_background"] = (0, 1), ["mouse_camera"] = (0, 1), ["disable_camera_centering"] = (0, 1),
        ["mouse_sensitivity"] = (10, 500), ["invert_mouse_vertical"] = (0, 1), ["invert_camera_x"] = (0, 1),
        ["invert_camera_y"] = (0, 1), ["stick_dead_zone"] = (0, 5), ["rumble_strength"] = (0, 150),
        ["motion_controls"] = (0, 1), ["motion_sensitivity_x"] = (10, 600), ["motion_sensitivity_y"] = (10, 300),
        ["invert_motion_x"] = (0, 1), ["invert_motion_y"] = (0, 1), ["motion_deadzone"] = (0, 2),
        ["layout_preset"] = (0, 3), ["button_prompts"] = (0, 5), ["menu_shortcut"] = (0, 2), ["debug_tools"] = (0, 1),
        ["descriptor_reuse"] = (0, 1), ["sampler_cache"] = (0, 1),
    };
    /// <summary>
    /// Each pair is a setting and the options version at which Merge treats its stored value as
    /// incompatible across the versions being crossed.
    /// </summary>
    static readonly (string Name, int Version)[] Migrated =
    [
        ("game_speed", 0), ("key_y", 3), ("key_zl", 3), ("descriptor_reuse", 4), ("menu_shortcut", 5), ("ultrawide", 6),
    ];

    static Found Load(string folder)
    {
        var skipped = new HashSet<string>(StringComparer.Ordinal);
        List<(string Name, string Value)>? options = null;
        // A missing hookshot_options.ini is allowed, but an empty one is refused.
        var optionsBytes = ReadFile(Path.Combine(folder, "hookshot_options.ini"));
        if (optionsBytes is not null)
        {
            // kept holds the value from the last accepted occurrence of a name. order keeps the
            // position where it was first accepted.
            var kept = new Dictionary<string, string>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var raw in Text(optionsBytes, "hookshot_options.ini").Split('\n'))
            {
                var line = raw.Trim();
                switch (line)
                {
                    case { Length: 0 } or ['#', ..] or [';', ..]: continue;
                }
                var equal = line.IndexOf('=');
                // A non-comment line without a valid name before '=' refuses the whole file, not
                // just that line.
                if (equal <= 0 || !KeyName.IsMatch(line[..equal].Trim()))
                    throw new SaveFailure("hookshot_options.ini has an invalid setting line.", SaveRefusal.Other);

                var name = line[..equal].Trim();
                var value = line[(equal + 1)..].Trim();
                // For key_ and pad_ bindings, the value must be one or two comma-separated
                // integers: pad_ in -1..16, key_ in 0..255. For example, "key_a=30,44" is kept and
                // "pad_a=17" is skipped.
                var wanted = name switch
                {
                    "options_version" =>
                        // A version this build has not checked is refused whole, including any timeLink settings.
                        Integer(value, 0, 4)
                            ? true
                            : throw new SaveFailure(
                                "This Hookshot settings version has not been checked for timeLink. Nothing was copied.",
                                SaveRefusal.Other),
                    _ when Ranges.TryGetValue(name, out var range) => Integer(value, range.Min, range.Max),
                    "output_res" => OutputSize(value),
                    "microphone_device" =>
                        Utf8.GetByteCount(value) <= 60 && !value.Any(char.IsControl),
                    _ when name.StartsWith("key_", StringComparison.Ordinal) && Keys.Contains(name[4..]) ||
                        name.StartsWith("pad_", StringComparison.Ordinal) && Buttons.Contains(name[4..]) =>
                        value.Split(',') is var parts &&
                        parts.Length is 1 or 2 && parts.All(v => Integer(v.Trim(), name.StartsWith("pad_", StringComparison.Ordinal) ? -1 : 0,
                                name.StartsWith("pad_", StringComparison.Ordinal) ? 16 : byte.MaxValue)),
                    _ => false,
                };
                if (!wanted)
                {
                    // A later rejected occurrence discards an earlier accepted one, and a later
                    // accepted one clears the skip, so each name's last line decides.
                    skipped.Add(name); kept.Remove(name); order.Remove(name); continue;
                }
                skipped.Remove(name);
                if (!kept.ContainsKey(name)) order.Add(name);
                kept[name] = value;
            }
            // A file holding nothing this build wants – empty, or a version line alone –
            // simply leaves the installer's defaults in place.
            if (kept.Keys.Any(k => k != "options_version"))
                options = order.Select(k => (k, kept[k])).ToList();
        }
        string? language = null;
        var languageBytes = ReadFile(Path.Combine(folder, "language.txt"));
        if (languageBytes is not null)
        {
            // The first non-blank line not starting with '#' is normalized. An unsupported result
            // refuses the whole load.
            language = Languages.Normalize(Text(languageBytes, "language.txt").Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.Length > 0 && l[0] != '#')!)
                ?? throw new SaveFailure("language.txt has no supported game language. Nothing was copied.",
                    SaveRefusal.Other);
        }

        // Load refuses only when neither file yields anything to copy.
        if (options is null && language is null)
            throw new SaveFailure(
                "No compatible Hookshot settings in that folder. Choose the Hookshot game folder.",
                SaveRefusal.Other);
        return new Found(options, language, skipped.Order(StringComparer.Ordinal).ToArray());
    }

    sealed record Found(IReadOnlyList<(string Name, string Value)>? Options, string? Language, IReadOnlyList<string> Skipped)
    {
        /// <summary>
        /// Lists the options file and then the language file, each only when Load found it.
        /// </summary>
        public IReadOnlyList<string> Files => [.. (Options is not null ? new[]{"timeLink_options.ini"} : [])
                                                  .Concat(Language is not null ? new[]{"language.txt"} : [])];
    }
}
