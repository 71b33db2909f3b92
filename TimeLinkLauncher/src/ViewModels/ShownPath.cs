using System;

namespace TimeLinkLauncher.ViewModels;

// The home folder is shown with its tilde, the way it is on every Linux
// tool. What is typed back with a tilde gets the absolute path again.
public static class ShownPath
{
    // On Windows the text is never rewritten.
    public static string Of(string path)
    {
        if (string.IsNullOrEmpty(path) || OperatingSystem.IsWindows()) return path ?? "";
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/');
        // A root or empty home would make every path look like it is inside it.
        if (home.Length <= 1) return path;
        if (path == home) return "~";
        // The trailing slash keeps "/home/ab" from matching inside "/home/abc".
        return path.StartsWith(home + "/", StringComparison.Ordinal) ? "~" + path[home.Length..] : path;
    }

    public static string Typed(string path)
    {
        // Only "~" alone or "~/..." is expanded; "~other" is left as typed.
        if (OperatingSystem.IsWindows() || (path != "~" && !path.StartsWith("~/", StringComparison.Ordinal)))
            return path;
        // "~/games" becomes the home folder followed by "/games".
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/') + path[1..];
    }
}
