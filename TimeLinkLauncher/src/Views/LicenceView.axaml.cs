/*
 * Avalonia user control; its constructor loads the visual layout from the paired XAML.
 */
using Avalonia.Controls;

namespace TimeLinkLauncher.Views;

public sealed partial class LicenceView : UserControl
{
    public LicenceView()
    {
        InitializeComponent();
    }
}
