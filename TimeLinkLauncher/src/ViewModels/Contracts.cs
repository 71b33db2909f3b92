/*
 * Declares what view models rely on: a window host for file and folder picking, copying text,
 * opening paths, minimizing and closing, plus wizard-page progress and the save-mode and
 * save-result enums.
 */
using System.Threading.Tasks;

namespace TimeLinkLauncher.ViewModels;

public interface IWindowHost
{
    Task<string?> PickFileAsync(string title, string[] patterns);
    Task<string?> PickFolderAsync(string title, string? start = null);
    Task CopyAsync(string text);
    void Open(string path);
    void Minimize();
    void Close();
}

public interface IWizardPage
{
    int Step { get; }
    bool Finished { get; }
}

public enum SaveMode { Import, Export }
public enum SaveResult { Done, Running, Waiting, Failed }
