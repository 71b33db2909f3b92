using Avalonia.Controls;
using Avalonia.Threading;
using TimeLinkLauncher.ViewModels;

namespace TimeLinkLauncher.Views;

public sealed partial class SettingsStepView : UserControl
{
    public SettingsStepView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Only a SettingsStepViewModel context attaches the handler; any other context, or
            // null, leaves the view without auto-scroll.
            if (DataContext is SettingsStepViewModel vm)
            {
                vm.PropertyChanged += (_, e) =>
                {
                    // Only opening the advanced section scrolls; collapsing it and other property
                    // changes are ignored.
                    if (e.PropertyName != nameof(SettingsStepViewModel.AdvancedOpen) || !vm.AdvancedOpen)
                        return;

                    // Let the layout pass run first so ScrollToEnd sees the
                    // expanded content.
                    Dispatcher.UIThread.Post(() => Body.ScrollToEnd(), DispatcherPriority.Background);
                };
            }
        };
    }

    public void ScrollToEnd() => Body.ScrollToEnd();
}
