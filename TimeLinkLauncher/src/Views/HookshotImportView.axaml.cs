/*
 * Avalonia user control whose constructor builds its layout from the paired markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TimeLinkLauncher.Views;

public sealed partial class HookshotImportView : UserControl
{
    public HookshotImportView() => InitializeComponent();
}
