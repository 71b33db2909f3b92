namespace TimeLinkLauncher.Core;

/// <summary>
/// How the launcher was asked to start, read from its arguments.
///
/// <para>
/// Cross-platform argument classification, with no platform or filesystem
/// calls.
/// </para>
///
/// <para>
/// The folder is whatever follows the flag, and nothing more is asked of it.
/// Whether that folder is a game folder is said by <see cref="GameFolder"/> and
/// by no one else: here it could only ever be a second opinion about the same
/// question, and the two would drift until one of them was wrong.
/// </para>
///
/// <para>
/// Anything else the launcher does not recognise is not an error. It is kept
/// in <see cref="Ignored"/>.
/// </para>
/// </summary>
public sealed record StartRequest(StartKind Kind, string? Folder, IReadOnlyList<string> Ignored, string? Problem)
{
    /// <summary>
    /// Opening a game through a shortcut, when asked to, shows the launcher
    /// rather than starting the game: a play request becomes a launch of its
    /// folder, or the plain window when it names none.
    /// </summary>
    public StartRequest ForShortcuts(bool openLauncher) =>
        openLauncher && Kind == StartKind.Play && Problem == null
            ? this with { Kind = Folder == null ? StartKind.Window : StartKind.Launch }
            : this;

    public static StartRequest Parse(IReadOnlyList<string> args)
    {
        var kind = StartKind.Window;
        string? folder = null;
        string? problem = null;

        // A flag that contradicts another one says what is wrong rather than
        // quietly doing something else. A flag with no folder never erases
        // one already given.
        void Want(StartKind wanted, string? at)
        {
            // The first problem is kept; a later contradiction does not replace the message.
            if (kind != StartKind.Window && kind != wanted)
                problem ??= "--launch and --play go one at a time.";
            else
                kind = wanted;

            // A null folder leaves one already given; a later folder replaces an earlier one.
            folder = at ?? folder;
        }

        var ignored = new List<string>();

        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            var next = i + 1 < args.Count ? args[i + 1] : null;

            if (arg is "--launch")
            {
                // A following flag is not taken as the folder, so "--launch --play" reports a
                // problem instead of launching a folder named "--play".
                if (next == null || next.StartsWith("--", StringComparison.Ordinal))
                {
                    problem ??= arg + " needs a game folder.";
                    continue;
                }

                Want(StartKind.Launch, next);
                // Skips the folder so it is not read again as an argument.
                i++;
            }
            else if (arg is "--play")
            {
                // Unlike --launch, --play may come without a folder.
                var hasFolder = next != null && !next.StartsWith("--", StringComparison.Ordinal);

                Want(StartKind.Play, hasFolder ? next : null);
                if (hasFolder) i++;
            }
            else
            {
                // Unknown arguments are kept, for the launcher to decide on.
                ignored.Add(arg);
            }
        }

        return new StartRequest(kind, folder, ignored, problem);
    }
}
