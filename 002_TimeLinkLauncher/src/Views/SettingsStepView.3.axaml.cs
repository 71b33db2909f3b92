using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TimeLinkLauncher.Views;

public sealed partial class SettingsStepView : UserControl
{
    public SettingsStepView()
    {
        // Builds the child controls from the compiled layout before anything reads them.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
