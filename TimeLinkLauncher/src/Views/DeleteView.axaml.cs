/*
 * Avalonia user control whose constructor only builds its declared XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace TimeLinkLauncher.Views
{
    public sealed partial class DeleteView : UserControl
    {
        public DeleteView()
        {
            InitializeComponent();
        }
    }
}
