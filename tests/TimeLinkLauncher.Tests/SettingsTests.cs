/*
 * Checks that picking a language in settings switches translated words and saves the code in
 * settings.json, and that a language without a catalog reads English.
 */
using TimeLinkLauncher.ViewModels;

namespace TimeLinkLauncher.Tests;

// The launcher's language is one for the whole process, so this runs alone, after the rest.
[CollectionDefinition("Language", DisableParallelization = true)]
public class LanguageCollection;

[Collection("Language")]
public class SettingsTests
{
    [Fact]
    public void PickingALanguageChangesTheWordsAndOneWithNoCatalogReadsEnglish()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // Runs UI posts inline, so a language change takes effect before the next assert.
        Ui.Post = a => a();
        var settings = new SettingsViewModel(new MainViewModel(
            LauncherService.Open(Platform.Linux, new LauncherHome(home)), StartRequest.Parse([])));
        // The finally block restores English, since the language is shared by the whole process.
        try
        {
            settings.Language = settings.Languages.Single(l => l.Code == "de");
            Assert.Equal("Einstellungen", Tr.T("Settings"));
            Assert.Equal("de", LauncherSettings.Load(Path.Combine(home, "settings.json")).UiLanguage);

            settings.Language = settings.Languages.Single(l => l.Code == "it");
            Assert.Equal("Settings", Tr.T("Settings"));
        }
        finally { Tr.Use(Tr.English); }
    }
}
