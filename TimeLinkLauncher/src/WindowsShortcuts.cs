/*
 * Creates and removes two Windows shortcuts, both named timeLink.lnk, one on the desktop and one
 * in the Start menu Programs folder. Write decides for each location whether to delete an existing
 * link or queue a PowerShell statement that saves it. Line renders each statement with every value
 * passed through Quote, and Run puts the WScript.Shell object creation ($s) that those statements
 * depend on first, then executes the whole batch in one hidden powershell.exe. Refresh rewrites
 * only the links that already exist, and RemoveGame deletes both. On other systems every call
 * returns without doing anything.
 */
using System.Diagnostics;
using System.Text;

namespace TimeLinkLauncher;

/// <summary>
/// Shortcuts for the whole game, not for one install.
///
/// They always open the launcher.
/// </summary>
public static class WindowsShortcuts
{
    public static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "timeLink.lnk");

    public static string StartLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "timeLink.lnk");

    /// <summary>A PowerShell string literal, doubling anything that could end it early.</summary>
    public static string Quote(string s)
    {
        StringBuilder b = new("'");
        foreach (char c in s)
        {
            // PowerShell also ends a single-quoted string at the curly single quotes, so each of
            // these is written twice; for example it's becomes 'it''s'.
            if (c is '\'' or '\u2018' or '\u2019' or '\u201a' or '\u201b')
            {
                b.Append(c);
            }

            b.Append(c);
        }

        return b.Append('\'').ToString();
    }

    public static string Line(string link, string target, string arguments, string icon, string description) =>
        $"$l = $s.CreateShortcut({Quote(link)}); $l.TargetPath = {Quote(target)}; $l.Arguments = {Quote(arguments)}; " +
        $"$l.WorkingDirectory = {Quote(Path.GetDirectoryName(target) ?? "")}; $l.IconLocation = {Quote(icon)}; $l.Description = {Quote(description)}; $l.Save()";

    public static void Run(IReadOnlyList<string> lines)
    {
        if (!OperatingSystem.IsWindows() || lines.Count == 0)
        {
            return;
        }

        // Statements are joined with semicolons, and $s has to come first because every Line
        // statement refers to it.
        string script = string.Join("; ", new[] { "$s = New-Object -ComObject WScript.Shell" }.Concat(lines));
        ProcessStartInfo info = new("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (string arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script })
        {
            info.ArgumentList.Add(arg);
        }

        using Process? process = Process.Start(info);
        // Start can return null. The wait is capped at 15 seconds, after which Run returns without
        // stopping the script.
        process?.WaitForExit(15000);
    }

    /// <summary>Both links in one batch.</summary>
    public static void Write(string launcher, bool desktop, bool start)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        List<string> lines = new();
        // Unwanted links are deleted right away in .NET, while wanted ones are only queued and
        // created together in one Run after the loop.
        foreach ((string link, bool wanted) in new[] { (DesktopLink, desktop), (StartLink, start) })
        {
            if (!wanted)
            {
                if (File.Exists(link))
                {
                    File.Delete(link);
                }

                continue;
            }

            // Makes sure the folder exists before the shortcut is saved into it.
            Directory.CreateDirectory(Path.GetDirectoryName(link)!);
            // The launcher is used as both the target and the icon, with --play as the argument.
            lines.Add(Line(link, launcher, "--play", launcher, "timeLink"));
        }

        Run(lines);
    }

    /// <summary>Rewrite whichever links exist.</summary>
    public static void Refresh(string launcher) =>
        Write(launcher, File.Exists(DesktopLink), File.Exists(StartLink));

    /// <summary>Game removed, so the last links to it go too.</summary>
    public static void RemoveGame()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        foreach (string link in new[] { DesktopLink, StartLink })
        {
            if (File.Exists(link))
            {
                File.Delete(link);
            }
        }
    }
}
