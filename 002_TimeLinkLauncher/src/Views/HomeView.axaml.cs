using Avalonia.Controls;

namespace TimeLinkLauncher.Views
{
    public sealed partial class HomeView : UserControl
    {
        /// <summary>
        /// Paired with HomeView.axaml; the partial class joins its generated layout code.
        /// </summary>
        public HomeView()
        {
            // Loads the XAML layout; controls exist only after this call.
            InitializeComponent();
        }
    }
}
