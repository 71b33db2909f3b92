/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TimeLinkLauncher.Views;

public sealed partial class SavesView : UserControl
{
    public SavesView() => InitializeComponent();
}
