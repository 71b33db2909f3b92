using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace TimeLinkLauncher.Views;

/// <summary>Code-behind for ChannelPickerView.</summary>
public sealed class ChannelPickerView : UserControl
{
    public ChannelPickerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup, so the control stays empty.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
