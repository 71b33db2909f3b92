/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace TimeLinkLauncher.Views;

public sealed partial class FilesStepView : UserControl
{
    public FilesStepView()
    {
        InitializeComponent(true);
    }
}
