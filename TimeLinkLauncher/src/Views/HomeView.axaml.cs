using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TimeLinkLauncher.ViewModels;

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
            // Each build row comes from the code-built row template.
            Rows.ItemTemplate = new FuncDataTemplate<BuildItemViewModel>((_, _) => VersionRowTemplate.BuildRow(null!));
        }
    }
}
