/*
 * Gives each view model property-change events and keeps a weak list of all live models, so a
 * language change re-raises every property of each one on the UI thread.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    // One subscription for all of them, held weakly: a language change
    // reaches every live model without keeping any of them alive.
    static readonly List<System.WeakReference<ViewModelBase>> live = [];

    static ViewModelBase()
    {
        Tr.Changed += () => Ui.Post(() =>
        {
            ViewModelBase[] alive;
            // The list is copied under the lock and events run outside it; an empty name tells
            // bindings that every property changed.
            lock (live) alive = [.. live.Select(w => w.TryGetTarget(out var m) ? m : null)];
            foreach (var m in alive) m?.Raise(string.Empty);
        });
    }

    protected ViewModelBase()
    {
        lock (live)
        {
            // Dead entries are pruned only when the count hits a multiple of 256: at 256 entries
            // the dead ones go before this one is added.
            if (live.Count >= 256 && live.Count % 256 == 0)
                live.RemoveAll(w => !w.TryGetTarget(out _));
            live.Add(new(this));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));

    protected void RaiseAll(params string[] names)
    {
        foreach (var n in names) Raise(n);
    }

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns false and raises nothing, so callers can skip their follow-up
        // raises.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
