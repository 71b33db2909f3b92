using System.IO;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

// One game file the picker found, with the check that says whether it is
// the right one: supported, not the supported version, or unreadable.
public sealed class GameFileViewModel : ViewModelBase
{
    readonly FilesStepViewModel step;
    GameCheck? check;

    public GameFileViewModel(FilesStepViewModel step, FoundGameFile file)
    {
        this.step = step;
        File = file;
    }

    public FoundGameFile File { get; }

    public string Name => File.Folders
        ? Tr.F("{0} (romfs and exefs)", File.Name)
        : File.Name;
    /// <summary>
    /// The fixed text marks a dropped file, and is translated only for display.
    /// </summary>
    public string Where => File.Where == "Dropped on the window"
        ? Tr.T("Dropped on the window")
        : ShownPath.Of(Path.GetDirectoryName(File.Path) ?? File.Path);
    // Null for a drop: the sentence names the folder when there is one.
    public string? WhereFull => File.Where == "Dropped on the window" ? null : File.Path;

    // Set when the check of the file finishes; everything the card shows
    // follows it.
    public GameCheck? Check
    {
        get => check;
        set
        {
            // Setting the same check again raises nothing.
            if (!Set(ref check, value)) return;
            RaiseAll([nameof(Checking), nameof(Ok), nameof(Old), nameof(Bad),
                      nameof(ChipText), nameof(Dim), nameof(CanPick), nameof(Tip)]);
        }
    }

    // Nothing said yet: the check is still reading the file, and the
    // card says that rather than leaving the picker unexplained.
    public bool Checking => check == null;
    public bool Ok => check?.Status == GameCheckStatus.Supported;
    public bool Old => check?.Status == GameCheckStatus.OtherVersion;
    public bool Bad => check?.Status == GameCheckStatus.Unreadable;
    public string ChipText => check?.Status switch
    {
        GameCheckStatus.Supported => Tr.T("Supported version"),
        GameCheckStatus.OtherVersion => Tr.T("Not the supported version"),
        GameCheckStatus.Unreadable => Tr.T("Can't be read"),
        _ => Tr.T("Checking…"),
    };
    public string? Tip => check?.Text;
    // A card that can't be used is dimmed rather than disabled, and says why.
    public bool Dim => check is { } c && c.Status != GameCheckStatus.Supported;
    public bool CanPick => !Dim;

    // What a refused click shows for a moment: a binding passes on only a value that changed.
    bool? clicked;
    public bool IsPicked
    {
        get => clicked ?? step.Picked == this;
        // Refusing a pick raises IsPicked with the click, then again after it, so the control springs back.
        set { if (value && CanPick) step.Picked = this; else { clicked = value; Raise(); clicked = null; Ui.Post(() => Raise(nameof(IsPicked))); } }
    }
    public void PickedChanged() => Raise(nameof(IsPicked));
}
