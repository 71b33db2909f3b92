/*
 * Code-behind for an Avalonia user control built from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TimeLinkLauncher.Views;

public sealed partial class ProblemPageView : UserControl
{
    public ProblemPageView()
    {
        // Loads the control tree declared in the paired markup.
        InitializeComponent();
    }
}
