using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TimeLinkLauncher.Core;

/// <summary>
/// A command that runs once at a time and says what it is doing.
///
/// <para>
/// This is the mechanism behind the launcher's busy state. It owns one
/// cancellation source, rejects a second run while the first is still
/// executing, and drops its own cancellation source when the run ends whether
/// or not it completed; that clearing is what stops a later cancel evaporating
/// against an object that remembers an old one.
/// </para>
///
/// <para>
/// It is pure observable model: no window, no dispatcher, nothing of the
/// interface library. The window binds its controls to it anyway, which leaves
/// this host-free while pegging the view to the same signals.
/// </para>
/// </summary>
public sealed class BusyCommand : ICommand, INotifyPropertyChanged
{
    readonly Func<BusyCommand, CancellationToken, Task> run;
    readonly Func<bool>? can;
    readonly Action<Exception>? failed;

    CancellationTokenSource? cancel;
    bool busy;
    bool cancellable;
    string? status;
    string? problem;
    double? fraction;

    public BusyCommand(
        Func<BusyCommand, CancellationToken, Task> run,
        Func<bool>? can = null,
        Action<Exception>? failed = null)
    {
        this.run = run;
        this.can = can;
        this.failed = failed;
    }

    public event EventHandler? CanExecuteChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>True from the instant a run starts until it has finished.
    /// Distinct from CanExecute, which is also false when nothing can run.</summary>
    public bool IsBusy => busy;

    public bool IsIdle => !busy;

    /// <summary>What is being done now, in words; null between runs.</summary>
    public string? Status => status;

    /// <summary>How far along, 0..1, or null while nobody will say how far that is.
    /// The unknown must stay unknown: reporting zero instead would claim
    /// the job has not begun rather than that it has no size.</summary>
    public double? Fraction => fraction;

    /// <summary>Whether a number is worth showing at all.</summary>
    public bool HasFraction => fraction.HasValue;

    /// <summary>The bar's value, defaulting to none; an unknown fraction is no progress yet.</summary>
    public double Progress => fraction ?? 0;

    public string? Problem => problem;

    public bool HasProblem => problem != null;

    public bool CanCancel => busy && cancellable;

    public bool CanExecute(object? parameter) => !busy && (can?.Invoke() ?? true);

    public void Execute(object? parameter)
    {
        // Commands must return void to serve ICommand, and every failure is
        // caught inside RunAsync, so the task can be discarded.
        _ = RunAsync();
    }

    /// <summary>Runs once; returns whether it ran, and whether it succeeded.</summary>
    public async Task<bool> RunAsync()
    {
        if (!CanExecute(null))
            return false;

        // Kept in a local as well as the field, so the finally block disposes this run's source
        // even if the field has been cleared.
        var mine = new CancellationTokenSource();
        cancel = mine;
        busy = true;
        // Every run starts uncancellable; only Report with canCancel true lets Cancel act.
        cancellable = false;
        problem = null;
        Changed();

        try
        {
            await run(this, mine.Token);
            return true;
        }
        catch (OperationCanceledException) when (mine.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception error)
        {
            // Problem is set only on failure and cleared at the next start, so it outlives the run
            // for display.
            problem = error.Message;
            failed?.Invoke(error);
            return false;
        }
        finally
        {
            busy = false;
            cancellable = false;
            status = null;
            fraction = null;
            // Cleared before disposal so a Cancel arriving after the run cannot reach a disposed
            // or stale source.
            cancel = null;
            mine.Dispose();
            Changed();
        }
    }

    /// <summary>Called by the running work to say what it is doing.</summary>
    public void Report(string? text, double? done = null, bool? canCancel = null)
    {
        // Reports after the run has finished are ignored so they cannot bring back a status that
        // was cleared.
        if (!busy) return;

        status = text;
        // NaN and infinities become 0, and anything else is held to 0..1; e.g. 1.5 shows as 1 and
        // -0.2 as 0.
        fraction = done.HasValue
            ? Math.Clamp(double.IsFinite(done.Value) ? done.Value : 0, 0, 1)
            : null;

        // A null canCancel leaves the current cancellability as it was.
        if (canCancel.HasValue)
            cancellable = canCancel.Value;

        Raise(nameof(Status), nameof(Fraction), nameof(HasFraction), nameof(Progress), nameof(CanCancel));
    }

    /// <summary>Cooperative cancellation; a no-op unless a run has said it can be stopped.</summary>
    public void Cancel()
    {
        if (CanCancel)
            cancel?.Cancel();
    }

    /// <summary>For state the controls depend on but this does not own.</summary>
    public void Changed()
    {
        Raise(nameof(IsBusy), nameof(IsIdle), nameof(Status), nameof(Fraction), nameof(HasFraction),
            nameof(Progress), nameof(Problem), nameof(HasProblem), nameof(CanCancel));
        // Busy changes what CanExecute returns, so bound controls are told to ask again.
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    void Raise(params string[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
