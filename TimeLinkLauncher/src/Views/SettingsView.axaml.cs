/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace TimeLinkLauncher.Views;

public sealed partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Without this call, none of the XAML-defined content is created.
        InitializeComponent();
    }
}
