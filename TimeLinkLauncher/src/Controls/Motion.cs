using System;
using System.Diagnostics;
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
        // GNOME keeps the switch in gsettings; where there is no gsettings, motion stays on.
        try
        {
            using var gsettings = Process.Start(new ProcessStartInfo("gsettings", "get org.gnome.desktop.interface enable-animations")
                { RedirectStandardOutput = true, RedirectStandardError = true });
            return gsettings?.StandardOutput.ReadToEnd().Trim() == "false";
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SystemParametersInfo(uint action, uint param, [MarshalAs(UnmanagedType.Bool)] out bool value, uint winIni);
}
