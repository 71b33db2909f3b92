using System;
using System.Runtime.InteropServices;

namespace TimeLinkLauncher.Controls;

/// <summary>Whether the system asks for less motion: Windows' "animation effects" switch, GNOME's enable-animations off.</summary>
public static partial class Motion
{
    public static bool Reduced { get; } = Read();

    static bool Read()
    {
        if (OperatingSystem.IsWindows())
            return SystemParametersInfo(0x1042 /* SPI_GETCLIENTAREAANIMATION */, 0, out var on, 0) && !on;
        return Environment.GetEnvironmentVariable("GTK_ENABLE_ANIMATIONS") == "0";
    }

    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SystemParametersInfo(uint action, uint param, [MarshalAs(UnmanagedType.Bool)] out bool value, uint winIni);
}
