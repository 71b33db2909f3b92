using Avalonia.Controls;

namespace TimeLinkLauncher.Views;

public sealed partial class SavesConfirmView : UserControl
{
    /// <summary>
    /// Loads the paired XAML; its compiled bindings expect a SavesConfirmViewModel DataContext.
    /// </summary>
    public SavesConfirmView() => InitializeComponent();
}
