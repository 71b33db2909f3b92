/*
 * Avalonia user control whose constructor just loads the layout defined in its markup.
 */
namespace TimeLinkLauncher.Views
{
    public sealed partial class ReadyView : Avalonia.Controls.UserControl
    {
        public ReadyView()
        {
            // Builds the XAML-declared controls; without it the view shows nothing.
            InitializeComponent();
        }
    }
}
