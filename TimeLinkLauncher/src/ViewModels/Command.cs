/*
 * Wraps an action, with an optional check that defaults to allowed, as an ICommand; Execute runs
 * nothing the check refuses.
 */
using System.Windows.Input;

namespace TimeLinkLauncher.ViewModels;

public sealed class Command : ICommand
{
    readonly Action run;
    readonly Func<bool>? can;

    public Command(Action run, Func<bool>? can = null)
    {
        this.run = run;
        this.can = can;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => can?.Invoke() ?? true;
    public void Execute(object? parameter) { if (CanExecute(parameter)) run(); }
    /// <summary>
    /// Nothing raises CanExecuteChanged by itself, so owners call this when the check's inputs
    /// change.
    /// </summary>
    public void Changed() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
