/*
 * Runs the launcher's main window and serves as the view model's window host. Through that host,
 * MainViewModel can open file and folder pickers, copy text, open paths with the shell, minimize
 * and close. When the data context becomes a MainViewModel, the window hands itself over as Host.
 * Drag and drop anywhere on the window goes through the view model's AcceptsDrop, Dropping and
 * Drop members. Closing is held back while a build runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TimeLinkLauncher.Controls;
using TimeLinkLauncher.Core;
using TimeLinkLauncher.ViewModels;

namespace TimeLinkLauncher;

public sealed partial class MainWindow : Window, IWindowHost
{
    public MainWindow()
    {
        InitializeComponent();
        if (OperatingSystem.IsWindows())
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://TimeLinkLauncher/Assets/timeLink.ico")));
        if (Motion.Reduced) Classes.Add("still");
        Pages.PageTransition = Motion.Reduced ? null
            : new Avalonia.Animation.CrossFade(TimeSpan.FromMilliseconds(140));

        // chrome drag
        TitleBar.PointerPressed += (_, e) =>
        {
            // Only a left-button press starts a window move, so other buttons on the title bar do
            // nothing here.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        // drop targets: whole window
        AddHandler(DragDrop.DragEnterEvent, (_, e) => Drag(e, true), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Enter and over both re-check AcceptsDrop, so the copy effect and the Dropping flag
        // follow the view model during the drag.
        AddHandler(DragDrop.DragOverEvent, (_, e) => Drag(e, true), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, (_, e) => Drag(e, false), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var vm = DataContext as MainViewModel;
            if (vm is null) return;
            // Entries with no local path are filtered out, and a transfer without files becomes an
            // empty list, so Drop never gets null.
            var paths = e.DataTransfer.TryGetFiles()?
                .Select(f => f.TryGetLocalPath())
                .OfType<string>().ToList() ?? [];
            vm.Drop(paths);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Setting Host here, not in the constructor, also covers a view model that is assigned
        // after the window exists.
        if (DataContext is MainViewModel vm) vm.Host = this;
    }

    // Closing the window must never strand a running build.
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        var vm = DataContext as MainViewModel;
        if (vm is null) return;
        // A running build cancels this close and shows StopBuildViewModel instead of stopping
        // anything here.
        if (vm.Page is BuildStepViewModel build && build.Running)
        {
            e.Cancel = true;            // keep the window open and ask first
            vm.Modal = new StopBuildViewModel(build);
            return;
        }
        // Files and settings pages have their jobs stopped without asking before the window goes.
        if (vm.Page is FilesStepViewModel files) files.Job.Stop();
        if (vm.Page is SettingsStepViewModel settings) settings.Job.Stop();
    }

    void Drag(DragEventArgs e, bool over)
    {
        if (DataContext is not MainViewModel vm) return;
        // DragLeave passes false, so leaving clears Dropping and shows no effect whatever
        // AcceptsDrop says.
        var ok = over && vm.AcceptsDrop;
        e.DragEffects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        vm.Dropping = ok;
    }

    public async Task<string?> PickFileAsync(string title, string[]? patterns)
    {
        // Given patterns, one filter is built whose label joins them, e.g. ["*.zip", "*.exe"]
        // gives "*.zip, *.exe"; null patterns mean no filter.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title, AllowMultiple = false,
            FileTypeFilter = patterns is null ? null :
            [
                new FilePickerFileType(string.Join(", ", patterns))
                {
                    Patterns = patterns
                }
            ],
        });
        // A cancelled picker returns no files, so the result is null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PickFolderAsync(string title, string? start)
    {
        var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
        // A start folder is only suggested if it exists; otherwise the picker uses its default
        // location.
        if (start is not null && System.IO.Directory.Exists(start))
            options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(start);
        var folders = await StorageProvider.OpenFolderPickerAsync(options);
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    // Clipboard. Guarded: no clipboard -> no-op.
    public async Task CopyAsync(string text)
    {
        if (Clipboard is { } c) await c.SetTextAsync(text);
    }

    // Open a folder/file with the OS shell.
    public void Open(string path)
    {
        try
        {
            // UseShellExecute lets the OS choose the handler for the path, and the returned
            // process is disposed at once because nothing tracks it.
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
            or InvalidOperationException or System.IO.IOException)
        {
            // An error surfaces, the app keeps going.
            if (DataContext is MainViewModel vm)
                vm.ShowToast(Tr.F("Could not open {0}: {1}", path, e.Message));
        }
    }

    public void Minimize() => WindowState = WindowState.Minimized;

    void IWindowHost.Close() => Close();
}
