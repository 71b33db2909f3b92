using Avalonia;

namespace TimeLinkLauncher;

public sealed partial class App : Application
{
}
