using System;
using Avalonia.Threading;

namespace TimeLinkLauncher.ViewModels;

// Where background work's progress meets the window. The desktop's
// dispatcher is the only thread allowed at Avalonia's controls.
public static class Ui
{
    /// <summary>
    /// Settable so the posted work can run somewhere other than Avalonia's dispatcher.
    /// </summary>
    public static Action<Action> Post { get; set; } = a => Dispatcher.UIThread.Post(a);
}
