using System.Diagnostics;

namespace TimeLinkLauncher.Core;

/// <summary>The answer a check run of the build tools gives about a game file.</summary>
public sealed record GameCheck(GameCheckStatus Status, string Text)
{
    public bool Ok => Status == GameCheckStatus.Supported;

    /// <summary>Reads the check's output; the last check or error line wins. Without one, the last error output is reported, or the exit code when there was none.</summary>
    public static GameCheck Read(IEnumerable<string> stdout, string? lastError, int exitCode)
    {
        GameCheck? result = null;
        foreach (var l in stdout)
        {
            switch (MakeGameProtocol.Parse(l))
            {
                case MakeGameLine.Check { Ok: true } c:
                    result = new(GameCheckStatus.Supported, c.Text);
                    break;
                case MakeGameLine.Check { Ok: false } c:
                    result = new(GameCheckStatus.OtherVersion, c.Text);
                    break;
                case MakeGameLine.Error e:
                    result = new(GameCheckStatus.Unreadable, e.Text);
                    break;
            }
        }
        // A run that printed no check or error line is still Unreadable; the stderr text is
        // preferred over the bare exit code.
        return result ?? new(GameCheckStatus.Unreadable, string.IsNullOrWhiteSpace(lastError)
            ? Tr.F("The build tools stopped without saying why (exit code {0}).", exitCode)
            : lastError!.Trim());
    }
}

/// <summary>Starts the build tools and reads their stdout and stderr to their ends, so neither pipe fills while the caller is busy with the other.</summary>
public static class MakeGameRun
{
    /// <summary>Runs to the exit code. <paramref name="stdout"/> and <paramref name="stderr"/> each see their lines in order. Cancelling kills the process tree.</summary>
    public static async Task<int> RunAsync(ProcessStartInfo start, Action<string> stdout, Action<string> stderr, CancellationToken cancel = default)
    {
        // Both pipes must be redirected and shell execution off for the asynchronous line readers
        // to work.
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.UseShellExecute = false;
        using var p = new Process { StartInfo = start };
        var outDone = new TaskCompletionSource();
        var errDone = new TaskCompletionSource();

        // A null line marks the end of that stream; it completes the task instead of reaching the
        // caller's handler.
        p.OutputDataReceived += (_, e) => { if (e.Data is null) outDone.TrySetResult(); else stdout(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data is null) errDone.TrySetResult(); else stderr(e.Data); };

        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        // Kill can throw when the process already exited or cannot be reached; those are swallowed
        // so cancelling never throws from the callback.
        using (cancel.Register(() => { try { p.Kill(entireProcessTree: true); } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { } }))
        {
            // Waiting with None means the wait ends only when the process exits, after the kill,
            // so ExitCode is readable below.
            await p.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); // the registration above does the cancelling

            // A child process that inherited a pipe can keep it open after the exit; wait at most five seconds for both to close.
            await Task.WhenAll(outDone.Task, errDone.Task).WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
        }

        // A cancelled run throws here after the process is gone, rather than returning the killed
        // process's exit code.
        cancel.ThrowIfCancellationRequested();
        return p.ExitCode;
    }

    /// <summary>Runs the check <paramref name="command"/> describes. A run that cannot start at all is reported as <see cref="GameCheckStatus.Unreadable"/> rather than thrown.</summary>
    public static async Task<GameCheck> CheckAsync(MakeGameCommand command, CancellationToken cancel = default)
    {
        var lines = new List<string>();
        string? lastError = null;
        try
        {
            // Stdout callbacks run on a pool thread, so the list is locked; stderr keeps only its
            // last non-blank line.
            var code = await RunAsync(command.StartInfo(), l => { lock (lines) lines.Add(l); }, e => { if (!string.IsNullOrWhiteSpace(e)) lastError = e; }, cancel).ConfigureAwait(false);
            // The copy is taken under the lock so late callbacks cannot change the list while it
            // is read.
            lock (lines) return GameCheck.Read(lines.ToList(), lastError, code);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return new(GameCheckStatus.Unreadable, Tr.F("The build tools could not start: {0}", e.Message));
        }
    }
}
