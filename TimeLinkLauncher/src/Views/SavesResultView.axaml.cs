/*
 * Code-behind for an Avalonia user control whose content is defined entirely in its paired XAML
 * markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TimeLinkLauncher.Controls;
namespace TimeLinkLauncher.Views {
    public sealed partial class SavesResultView : UserControl {
        public SavesResultView() {
            // Builds the markup-declared content; without this call the control stays empty.
            InitializeComponent(true);
        }
    }
}
