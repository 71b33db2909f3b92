/*
 * Tests for reading, importing, exporting and backing up game saves and options files on a temp
 * Linux environment. Env gives each test its own HOME and XDG data folder, Write creates save
 * trees whose file contents reveal their source folder, and the tests assert which files a copy
 * keeps, replaces or backs up, and when a copy is refused.
 */
using TimeLinkLauncher.ViewModels;

namespace TimeLinkLauncher.Tests;

[Collection("The game runs")]
public class SavesTests
{
    /// <summary>An environment whose home and XDG data folder are a fresh temp folder.</summary>
    static SaveEnvironment Env()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var data = Path.Combine(home, "data");
        // The lookup answers only HOME and XDG_DATA_HOME; every other variable reads as unset.
        return new SaveEnvironment(Platform.Linux, n => n switch { "HOME" => home, "XDG_DATA_HOME" => data, _ => null });
    }

    /// <summary>A folder of save files, each holding the folder's own name.</summary>
    static string Write(string dir, params string[] files)
    {
        foreach (var file in files)
        {
            var path = Path.Combine(dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each file holds the name of the folder passed as dir, so a later read shows which
            // tree it came from.
            File.WriteAllText(path, Path.GetFileName(dir));
        }
        return dir;
    }

    [Fact]
    public void HookshotSavesAreFoundCheckedAndImported()
    {
        var env = Env();
        Write(Path.Combine(env.Data, "hookshot", "good"), "account.sav", "slot_00/progress.sav", "slot_01/progress.sav");
        // In the "bad" set, slot_00 holds caption.sav but no progress.sav, so the set is invalid.
        Write(Path.Combine(env.Data, "hookshot", "bad"), "account.sav", "slot_00/caption.sav");

        var found = HookshotSaves.Find(env);
        var good = Assert.Single(found, s => s.Valid);
        Assert.Equal(["slot_00", "slot_01"], good.Slots.Select(s => s.Name));
        Assert.Contains("slot_00 has no progress.sav", Assert.Single(found, s => !s.Valid).Problems);

        var target = Saves.ImportTarget(env);
        // Importing an invalid set throws before anything is copied; the valid import that follows
        // still finds an empty target.
        Assert.Throws<SaveFailure>(() => HookshotSaves.Import(found.Single(s => !s.Valid), target, env.BackupRoot, false, () => []));
        var copy = HookshotSaves.Import(good, target, env.BackupRoot, false, () => []);
        Assert.Equal(2, copy.Slots.Count);
        // The target was empty, so there was nothing to back up.
        Assert.Null(copy.Backup);
        Assert.Equal(2, Saves.Describe(Saves.Shared(env).Profiles[0].Path).Count);
        // A second import asks before replacing what the first brought.
        Assert.Equal(SaveRefusal.Exists,
            Assert.Throws<SaveFailure>(() => HookshotSaves.Import(good, target, env.BackupRoot, false, () => [])).Reason);
    }

    [Fact]
    public void ACopyBacksUpWhatItReplacesAndIsRefusedWhileTheGameRunsOrASaveWaits()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // Each file in source holds "1234" and each file in target holds "save", the names of
        // their folders.
        var source = Write(Path.Combine(root, "nx2navi", "profile", "save", "1234"), "account.sav", "option.sav", "slot_02/progress.sav");
        var target = Write(Path.Combine(root, "timeLink", "save"), "account.sav", "option.sav", "slot_00/progress.sav");
        var backups = Path.Combine(root, "backups");

        // The running callback names a process, so the copy is refused with Running and reports
        // who.
        var running = Assert.Throws<SaveFailure>(() => Saves.Copy(source, target, backups, "import", "nx2navi", running: () => ["timeLink"]));
        Assert.Equal(SaveRefusal.Running, running.Reason);
        Assert.Equal(["timeLink"], running.Who);
        // A save-tx folder beside the emulator's save folder means a save is still waiting, so the
        // copy is refused.
        var tx = Write(Path.Combine(root, "nx2navi", "profile", "save-tx", "1234"), "account.sav");
        Assert.Equal(SaveRefusal.Waiting,
            Assert.Throws<SaveFailure>(() => Saves.Copy(source, target, backups, "import", "nx2navi", running: () => [])).Reason);
        Directory.Delete(tx, true);

        // keepSettings keeps the target's option.sav, and a fixed clock pins the backup folder's
        // name.
        var copy = Saves.Copy(source, target, backups, "import", "nx2navi", keepSettings: true,
            running: () => [], now: () => new DateTime(2025, 1, 2, 3, 4, 5));
        // The backup is named from the kind, the source and the time: "import", "nx2navi", then
        // 20250102-030405.
        Assert.Equal(Path.Combine(backups, "import-nx2navi-20250102-030405"), copy.Backup);
        Assert.True(File.Exists(Path.Combine(copy.Backup!, "slot_00", "progress.sav")));
        // The target's slot_00 is gone, so the copy replaces the slots rather than merging them.
        Assert.Equal(["slot_02"], Saves.Describe(target).Select(s => s.Name));
        Assert.Equal("1234", File.ReadAllText(Path.Combine(target, "account.sav")));
        // account.sav came from the source ("1234") while option.sav stayed the target's ("save").
        Assert.Equal("save", File.ReadAllText(Path.Combine(target, "option.sav")));
    }

    [Fact]
    public void SavesImportedFromAnEmulatorExportToAFolderAndComeBack()
    {
        var env = Env();
        Write(Path.Combine(env.Data, "nx2navi", "profile", "save", "0123456789abcdef0123456789abcdef"),
            "account.sav", "slot_00/progress.sav", "slot_03/progress.sav");
        var set = Assert.Single(Saves.Emulator(env), s => s.Found);

        // Import from the one emulator set that was found, using its first profile.
        var imported = Saves.ImportExport(true, Saves.Named(set.Owner), set.Folder, env, set.Profiles[0].Id, false, () => []);
        Assert.Null(imported.Backup);
        Assert.Equal(["slot_00", "slot_03"], Saves.Describe(Saves.ImportTarget(env)).Select(s => s.Name));

        var folder = Directory.CreateDirectory(Path.Combine(env.Data, "out")).FullName;
        // Export to a plain folder; no profile applies here.
        Saves.ImportExport(false, Saves.Folder, folder, env, null, false, () => []);
        Assert.Equal(["slot_00", "slot_03"], Saves.Describe(folder).Select(s => s.Name));

        // Importing the export back replaces saves that already exist, so this time a backup is
        // made under the backup root.
        var back = Saves.ImportExport(true, Saves.Folder, folder, env, null, false, () => []);
        Assert.True(File.Exists(Path.Combine(back.Backup!, "slot_03", "progress.sav")));
        Assert.StartsWith(env.BackupRoot, back.Backup);
    }

    [Fact]
    public void HookshotSettingsImportIntoABuildSkippingKeysOutOfRange()
    {
        var env = Env();
        var root = env.Data;
        var hookshot = Directory.CreateDirectory(Path.Combine(root, "Hookshot")).FullName;
        // sharpness=500 is out of range and must be skipped; options_version is not in the build's
        // file yet.
        File.WriteAllText(Path.Combine(hookshot, "hookshot_options.ini"), "options_version=4\nvolume=50\nsharpness=500\n");
        var build = Directory.CreateDirectory(Path.Combine(root, "build")).FullName;
        File.WriteAllText(Path.Combine(build, "timeLink_options.ini"), "volume=80\ncompile_shaders=1\n");

        // The list of files to import uses the build's file name, not Hookshot's.
        Assert.Equal(["timeLink_options.ini"], HookshotSettings.FilesIn(hookshot));
        var copy = HookshotSettings.Import(hookshot, build, env.BackupRoot, overwrite: true, running: () => []);
        Assert.Equal(["sharpness"], copy.SkippedKeys);
        // volume is taken from Hookshot, compile_shaders is kept from the build, and the new key
        // is appended last.
        Assert.Equal("volume=50\ncompile_shaders=1\noptions_version=4\n", File.ReadAllText(Path.Combine(build, "timeLink_options.ini")));
        // The backup holds the build's file as it was before the import.
        Assert.Equal("volume=80\ncompile_shaders=1\n", File.ReadAllText(Path.Combine(copy.Backup, "timeLink_options.ini")));
    }

    [Fact]
    public void ACopyMadeAfterItsReviewBacksUpIntoTheFolderTheReviewNamed()
    {
        var env = Env();
        var folder = Write(Path.Combine(env.Data, "in"), "account.sav", "slot_00/progress.sav");
        // The target already holds slot_01, so running the import must back it up.
        Write(Saves.ImportTarget(env), "account.sav", "slot_01/progress.sav");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(env.Data, "hookshot")).FullName, "hookshot_options.ini"), "volume=50\n");
        var home = Directory.CreateTempSubdirectory().FullName;
        var build = HomeTests.Built(home, "v0.1.0");
        File.WriteAllText(Path.Combine(build, "timeLink_options.ini"), "volume=80\n");
        var service = HomeTests.Open(home, (build, "v0.1.0", true));
        service.SaveEnv = env;
        var main = new MainViewModel(service, StartRequest.Parse([]));

        var review = new SavesConfirmViewModel(new SavesViewModel(main), new SaveOp { Mode = SaveMode.Import, Folder = folder });
        var settings = new HookshotSettingsViewModel(main);
        settings.Target = settings.Targets[0];
        // Waiting over a second means a timestamp taken when the import runs would differ from the
        // one the review named.
        Thread.Sleep(1100);
        review.RunCommand.Execute(null);
        settings.ImportCommand.Execute(null);

        // The result page must show the backup folder the review named, and that folder holds the
        // replaced slot.
        Assert.Equal(review.Backup, Assert.IsType<SavesResultViewModel>(main.Page).Backup);
        Assert.True(File.Exists(Path.Combine(review.Backup!, "slot_01", "progress.sav")));
        // The settings import makes its own separate backup, and the view model's text names it.
        var written = Assert.Single(Directory.GetDirectories(env.BackupRoot, "hookshot-settings-*"));
        Assert.Contains(Path.GetFileName(written), settings.BackupText);
    }
}
