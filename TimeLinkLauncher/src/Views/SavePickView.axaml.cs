/*
 * Code-behind for an Avalonia user control whose constructor only loads the control's
 * markup-defined content.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace TimeLinkLauncher.Views;

public sealed partial class SavePickView : UserControl
{
    public SavePickView()
    {
        InitializeComponent();
    }
}
