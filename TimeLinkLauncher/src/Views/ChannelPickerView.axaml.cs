/*
 * Avalonia user control with no logic of its own; its constructor only builds the controls
 * declared in its paired XAML file.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace TimeLinkLauncher.Views;

/// <summary>Code-behind for ChannelPickerView.</summary>
public sealed partial class ChannelPickerView : UserControl
{
    public ChannelPickerView()
    {
        InitializeComponent();
    }
}
