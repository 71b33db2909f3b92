using Avalonia.Controls;

namespace TimeLinkLauncher.Views
{
    /// <summary>
    /// The Settings → Hookshot panel: choose the Hookshot game folder and a
    /// built timeLink version to receive its graphics and controls, then import.
    /// </summary>
    public sealed partial class HookshotSettingsView : UserControl
    {
        /// <summary>
        /// Logic lives in HookshotSettingsViewModel via x:DataType bindings; this view adds no behavior of its
        /// own.
        /// </summary>
        public HookshotSettingsView()
        {
            // Loads the compiled AXAML; bindings resolve against the DataContext set by the host.
            InitializeComponent();
        }
    }
}
