using System.Runtime.Versioning;
using Microsoft.Win32;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher;

/// <summary>The current user's registry, for <see cref="Installer"/>'s uninstall entry.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUserRegistry : IUserRegistry
{
    /// <summary>
    /// Returns null when the key does not exist. Otherwise every value under the key is returned
    /// under its own name.
    /// </summary>
    public IReadOnlyDictionary<string, object>? Read(string key)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValueNames().ToDictionary(n => n, n => k.GetValue(n)!);
    }

    public void Write(string key, IReadOnlyDictionary<string, object> values)
    {
        // Opens the key if it exists and creates it if not. Each value overwrites one of the same
        // name, and any other values already there are kept.
        using var k = Registry.CurrentUser.CreateSubKey(key);
        foreach (var (name, value) in values) k.SetValue(name, value);
    }

    /// <summary>
    /// A missing key is not an error.
    /// </summary>
    public void Delete(string key) => Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
}

/// <summary><see cref="Installer"/>'s start-menu link, made the way <see cref="WindowsShortcuts"/> makes links.</summary>
public sealed class WindowsShortcutMaker : IShortcutMaker
{
    public void Make(string link, string target, string? arguments, string icon, string description)
    {
        // The link's folder is created first, so the link can be written even if the folder is
        // new.
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        // A null arguments value is passed on as an empty string.
        WindowsShortcuts.Run([WindowsShortcuts.Line(link, target, arguments ?? "", icon, description)]);
    }

    public void Remove(string link) => File.Delete(link);
}
