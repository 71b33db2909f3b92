namespace TimeLinkLauncher.Interfaces;

public static class ProviderLauncher
{
    /// <summary>
    /// The program a pane's tag names, as the first file of that name found along PATH (with .exe
    /// on Windows); an absolute path is taken as it is. Throws when there is no such file.
    /// </summary>
    public static string ComputeCommandFor(string tag)
    {
        string name = OperatingSystem.IsWindows() && !tag.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? tag + ".exe" : tag;
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d, name))
            .FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"{tag} is not on PATH");
    }
}
