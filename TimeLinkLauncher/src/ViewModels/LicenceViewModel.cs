/*
 * A modal that shows the licence, or the Linux notice, for one of two upscalers and reports the
 * user's answer through two callbacks. The constructor picks one of three texts from the Nvidia
 * and Linux flags, and the title, subtitle and button label follow the same split. Both commands
 * clear Main.Modal before invoking their callback, so the callback runs with the modal already
 * closed. Callers set an instance as Main.Modal and read its presence and its Nvidia flag to keep
 * their switch showing on while it is open.
 */
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

public sealed class LicenceViewModel : ViewModelBase
{
    private readonly Action accepted;
    private readonly Action declined;
    public LicenceViewModel(MainViewModel main, bool nvidia, bool linux, Action accepted, Action declined)
    {
        Main = main;
        Nvidia = nvidia;
        this.accepted = accepted;
        this.declined = declined;
        Linux = linux;
        // Nvidia true gives the DLSS text, where Linux only changes the listed file names; Nvidia
        // false with Linux gives the notice that nothing is downloaded; otherwise the FSR licence
        // text.
        Text = nvidia ? DlssText(linux) : linux ? FsrLinuxText : FsrText;
        // Clearing Modal first matters: the settings switches read on while a LicenceViewModel is
        // open, so the notifications the callback raises must find it gone, or a declined switch
        // would stay on.
        AcceptCommand = new Command(() => { Main.Modal = null; this.accepted(); });
        DeclineCommand = new Command(() => { Main.Modal = null; this.declined(); });
    }

    public MainViewModel Main { get; }
    public bool Nvidia { get; }
    public bool Linux { get; }
    // On Linux nothing is downloaded, so accepting just turns the setting on.
    public string AcceptText => Nvidia || !Linux ? Tr.T("Accept") : Tr.T("Turn on");
    public string Title => Nvidia ? Tr.T("NVIDIA's licence for DLSS") : Tr.T(Linux ? "AMD FSR 4 on Linux" : "AMD's licence for FSR 4");
    /// <summary>
    /// Same three cases as Text: both licence cases say what is downloaded, and the Linux FSR case
    /// says nothing is.
    /// </summary>
    public string Sub => Nvidia || !Linux
        ? Tr.T(Nvidia ? "The build downloads NVIDIA's DLSS SDK under this licence. Nothing of NVIDIA's comes with timeLink." : "The build downloads AMD's FSR 4 runtime under this licence. Nothing of AMD's comes with timeLink.")
        : Tr.T("Nothing is downloaded: AMD publishes no FSR 4 runtime for Linux. Nothing of AMD's comes with timeLink.");
    public string Text { get; }
    public Command AcceptCommand { get; }
    public Command DeclineCommand { get; }

    /// <summary>
    /// The linux flag only swaps the game-folder file list to the shared-library names; the SDK
    /// folder and licence text stay the same.
    /// </summary>
    private static string DlssText(bool linux) =>
        Tr.F("NVIDIA DLSS is NVIDIA's, not timeLink's. With it on, the build downloads NVIDIA's DLSS SDK (release {0}) from {1}, under NVIDIA's own license, the NVIDIA RTX SDKs license:", "v310.9.16", "github.com/NVIDIA/DLSS")
        + "\n\nhttps://github.com/NVIDIA/DLSS/blob/9981c6350dc58c0ce21f024fd65e31e851c31689/LICENSE.txt\n\n"
        + Tr.F("Its files stay on this PC (in the launcher's {0} folder, and {1} in the game folder's {2} folder). timeLink never includes or shares them: never share a game folder built with them.", "ngx-sdk", linux ? "libnvidia-ngx-dlss.so, libnvidia-ngx-dlssg.so" : "nvngx_dlss.dll, nvngx_dlssg.dll", "ngx");
    private static string FsrText =>
        Tr.F("AMD FSR 4 is AMD's, not timeLink's. With it on, the build downloads AMD's FSR runtime for Vulkan ({0}: {1}, signed by AMD) from {2}, each file checked against its SHA-256, under AMD's FSR SDK license:", "FidelityFX SDK v2.4.0", "amd_fidelityfx_loader_vk.dll, amd_fidelityfx_upscaler_vk.dll", "github.com/GPUOpen-LibrariesAndSDKs/FidelityFX-SDK")
        + "\n\nhttps://github.com/GPUOpen-LibrariesAndSDKs/FidelityFX-SDK/blob/7539ae8b6568ad29ed78a753404351daf3b5cca7/Kits/FidelityFX/docs/license.md\n\n"
        + Tr.F("Its files stay on this PC (in the launcher's {0} folder, and the two DLLs with {1} in the game folder).", "ffx-sdk", "LICENSE-AMD-FSR-SDK.md");
    private static string FsrLinuxText =>
        Tr.F("AMD FSR 4 is AMD's, not timeLink's. AMD publishes its FSR 4 runtime for Windows only, so on Linux the build downloads nothing: it compiles the game's Vulkan renderer with FSR 4 in it (a few minutes longer), and FSR 4 runs once you put a Vulkan FSR 4 library, {0}, beside the game (in its folder or its bin folder). Where you get it and under which terms is yours to check.", "amd_fidelityfx_upscaler_vk.so")
        + "\n\n" + Tr.T("Without it, the game's Upscaler row says AMD's files were not found and offers the other upscalers.");
}
