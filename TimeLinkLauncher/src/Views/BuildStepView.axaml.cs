using Avalonia.Controls;
using Avalonia.Threading;
using TimeLinkLauncher.ViewModels;

namespace TimeLinkLauncher.Views;

// The log panel's follow is its own little thing, apart from the
// window's: a newly opened step is all the way at its latest line,
// however far the panel was scrolled before, and then it's up to
// the reader. Scrolling up stops the follow at once; scrolling back
// down to the end of the log starts it again. The test sits just
// inside the edge so the last pixel of travel counts as the end.
public sealed partial class BuildStepView : UserControl
{
    private BuildStepViewModel? vm;

    public BuildStepView()
    {
        InitializeComponent();

        LogScroll.ScrollChanged += (_, e) =>
        {
            // The handler reads vm once into a local so a DataContext change mid-event can't swap
            // the model between the checks.
            BuildStepViewModel? m = vm;
            if (m is null) return;

            // The scrollback buffer dropping its oldest lines means
            // the view scrolls itself along, up, while the extent
            // loses a height of its own. That fall is the buffer's
            // doing, not the reader's, so it's left alone.
            if (e.OffsetDelta.Y < 0 && e.ExtentDelta.Y >= 0)
            {
                // Reaching this branch needs a fall in offset while the extent holds or grows,
                // which only the reader's own scroll produces here.
                m.Following = false;
            }
            else if (e.ExtentDelta.Y == 0 && e.OffsetDelta.Y != 0)
            {
                // With the extent unchanged, any offset move is the reader's, so the follow tracks
                // whether that move ended at the bottom.
                m.Following = AtBottom();
            }

            // Trace lines arrive out of their own phase, so the
            // extent grows after the state changes that say "go
            // there". This catches the growth and, for the one
            // transition that didn't know the scroll was coming -
            // loading lines already written, waited out below -
            // does the scrolling that Changed couldn't.
            if (m.Following && e.ExtentDelta.Y != 0) FollowLater();
        };

        DataContextChanged += (_, _) =>
        {
            // Unhooking the old model first keeps a replaced DataContext from still driving this
            // view's scrolling.
            if (vm is not null) vm.PropertyChanged -= Changed;
            vm = DataContext as BuildStepViewModel;
            if (vm is not null) vm.PropertyChanged += Changed;
        };
    }

    // Showing this step's log puts its scrollback into LogText, and
    // every line that was already written arrives in one go. The
    // view is already up - it was just hidden - so the LogText binding
    // repaints, the extent grows, and the ScrollChanged handler above
    // may read that as the user having scrolled and stop the follow.
    // FollowLater waits for the layout to catch up and scrolls there,
    // since Post's Background priority runs after the dispatch passes
    // already in flight.
    //
    // Level and Search rebuild the shown lines the same way, so they
    // also turn the follow back on and scroll back to the bottom.
    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        BuildStepViewModel? m = vm;
        if (m is null) return;

        if ((e.PropertyName == nameof(BuildStepViewModel.ShowLog) && m.ShowLog)
            || e.PropertyName == nameof(BuildStepViewModel.Level)
            || e.PropertyName == nameof(BuildStepViewModel.Search))
        {
            // Set before posting, since FollowLater does nothing unless Following is still true
            // when it runs.
            m.Following = true;
            FollowLater();
        }
    }

    /// <summary>
    /// The 4-pixel margin lets an offset that stops a pixel or two short of the extent still count
    /// as the end, so the follow resumes there.
    /// </summary>
    private bool AtBottom() =>
        LogScroll.Offset.Y + LogScroll.Viewport.Height >= LogScroll.Extent.Height - 4;

    // Background is below Render, so layout finishes before this
    // runs and ScrollToEnd reaches the real end of the text.
    private void FollowLater() => Dispatcher.UIThread.Post(
        () => { if (vm?.Following == true) LogScroll.ScrollToEnd(); },
        DispatcherPriority.Background);
}
