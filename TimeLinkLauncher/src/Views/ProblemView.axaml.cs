using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TimeLinkLauncher.Views;

// A build that didn't finish, shown where the working view would be: what stopped it, what may
// help, the end of its log, and the ways on: copy for a bug report, go back, or build again.
public sealed partial class ProblemView : UserControl
{
    public ProblemView()
    {
        // Loads the paired ProblemView.axaml; without it the bound title, hints, log and buttons
        // never appear.
        InitializeComponent();
    }
}
