using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using TimeLinkLauncher;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>The launcher's cell in the saves table, one per row (SaveRow).</summary>
public sealed class SaveRowViewModel
{
    public string Name { get; init; } = "";
    public string Where { get; init; } = "";
    public string Summary { get; init; } = "";
    public bool IsGroup { get; init; } // a rooting line, no leaf of its own
    public bool IsRow => !IsGroup;     // the opposite, for Avalonia IsVisible bindings (no converter)
    // Channel is nightly/rc/stable.
    public string? Channel { get; init; }
    public bool IsRelease => Channel == "stable";
    public bool IsCandidate => Channel == "rc";
    public bool IsNightly => Channel == "nightly";
    public bool HasChannel => Channel is not null;
    public bool IsThis { get; init; }
    public bool Shared { get; init; }
    public bool Dim { get; init; }
    public string? Profiles { get; init; }
    public bool HasProfiles => Profiles is not null;
    public bool Waiting { get; init; }
    public bool First { get; init; }
    public bool AfterGroup { get; set; }
    // The top edge only; rows after the group's first draw no line.
    public Thickness Line => AfterGroup ? new Thickness() : new Thickness(0, 1, 0, 0);
}

/// <summary>A slot in the copy dialog's list (SlotViewModel).</summary>
/// <param name="Saved">
/// When it was saved, already in words ("3 hours ago") — the local date is what the game's
/// save screen shows, and UTC would disagree with it; empty when the slot does not exist
/// yet or has no save file.
/// </param>
public sealed record SlotViewModel(int Number, string Name, string Saved);

/// <summary>Shared by the two save lists.</summary>
internal static class SaveViews
{
    // A long path shortened to its root and its last two parts.
    public static string Short(string p)
    {
        p = ShownPath.Of(p);
        // Paths of 34 characters or fewer are shown whole.
        if (p.Length <= 34) return p;
        // The separator is guessed from the shown path, so Unix and Windows paths both split
        // correctly.
        var sep = p.Contains('/') ? '/' : '\\';
        var parts = p.Split(sep);
        // With more than three parts, only the root and the last two parts are kept, for example
        // a/…/c/d; shorter paths are shown whole.
        return parts.Length <= 3 ? p : string.Join(sep, parts[0], "…", string.Join(sep, parts[^2..]));
    }

    /// <summary>The numbered slots, as the copy dialog shows them.</summary>
    public static IReadOnlyList<SlotViewModel> Slots(IReadOnlyList<SaveSlot> slots) => [.. slots.Select(s => new SlotViewModel(SaveText.Number(s.Name), Tr.F("Slot {0}", SaveText.Number(s.Name)), s.Saved is { } sv ? Durations.When(sv, DateTime.Now) : ""))];

    /// <summary>The slots a profile has; none when there is no profile.</summary>
    public static IReadOnlyList<SaveSlot> Describe(SaveProfile? p) =>
        p is not null ? Saves.Describe(p.Path) : Array.Empty<SaveSlot>();
}
