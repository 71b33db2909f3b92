/*
 * Avalonia user control; its constructor builds the visual tree from the paired XAML.
 */
using Avalonia.Controls;

namespace TimeLinkLauncher.Views;

public sealed partial class StopBuildView : UserControl
{
    public StopBuildView()
    {
        InitializeComponent();
    }
}
