using System.Globalization;
using System.IO;

namespace TimeLinkLauncher.Core;

/// <summary>
/// How the save screen talks about save slots: the copy on its own page, per RULES § 4 — pure, the
/// tests cover each form.
/// </summary>
public static class SaveText
{
    /// <summary>The latest save in a folder of them, or none when it has none.</summary>
    public static DateTime? Last(IReadOnlyList<SaveSlot> slots) => slots.Select(s => s.Saved).Where(t => t is not null).Max();

    /// <summary>The line under the save screen's heading.</summary>
    public static string Long(IReadOnlyList<SaveSlot> slots, DateTime now) =>
        slots.Count == 0 ? Tr.T("No saves yet")
        : Last(slots) is { } last
            ? Tr.P(slots.Count, "1 slot, saved {1}", "{0} slots, saved {1}", Durations.When(last, now)) // T: {0}: a count of slots · {1}: when the game last saved, e.g. "2 hours ago" · "2 hours ago" is a separate string
            : Tr.P(slots.Count, "1 slot", "{0} slots"); // T: Save screen heading · {0}: a count of save slots

    /// <summary>The line under each version's in the versions list.</summary>
    public static string Short(IReadOnlyList<SaveSlot> slots, DateTime now) =>
        slots.Count == 0 ? Tr.T("No saves yet")
        : Last(slots) is { } last
            ? Tr.P(slots.Count, "1 save, last {1}", "{0} saves, last {1}", Durations.When(last, now)) // T: {0}: a count of saves · {1}: how long ago, like "2 hours ago" · "2 hours ago" is a separate string
            : Tr.P(slots.Count, "1 save", "{0} saves"); // T: Versions screen: a version's save count · {0}: a number of save slots

    /// <summary>How many save slots a version has: the word the tile puts under its "Saves".</summary>
    public static string Count(int slots) => slots == 0
        ? Tr.T("no saves")
        : Tr.P(slots, "1 save slot", "{0} save slots"); // T: On a tile: a version's save slots · {0}: a number of save slots

    /// <summary>The tell after the ways' saves were gathered into one folder.</summary>
    public static string Gathered(SaveGathered gathered) => gathered.WasShared
        ? Tr.F("Every timeLink version now uses the same saves: the shared ones, which were the newest. All of them are backed up in {0}.", gathered.Backup) // T: {0}: the folder holding an older version of every file the game might overwrite
        : Tr.F("Every timeLink version now uses the same saves: the newest, from {0}. All of them are backed up in {1}.", Path.GetDirectoryName(gathered.From)!, gathered.Backup); // T: {0}: where the saves were gathered from · {1}: where the old ones were put aside

    /// <summary>A save slot's number, as the save screen shows it; 0 for a name that is not a slot's.</summary>
    /// <remarks>
    /// The game names its slots one less than it shows them: <c>slot_0</c> is Save 1.
    /// Research/SaveCatalog.md § 1.
    /// </remarks>
    public static int Number(string slotName) =>
        slotName.StartsWith("slot_", StringComparison.Ordinal)
        && int.TryParse(slotName.AsSpan(5), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n + 1
            : 0;
}
