/*
 * Presents the three channels as selectable rows, each with its description, newest known version
 * and whether that version is already a registered build. The selection lives only in the pick
 * field; setting Pick re-raises IsPicked on every row and refreshes Again, GoText and the Go
 * command's enabled state. Go closes the modal and starts a build of the picked channel, and it
 * stays disabled while that channel has no newest version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.ViewModels;

/// <summary>
/// Which channel to use, for the one time a channel has no build yet. The button says what choosing it
/// will do, always.
/// </summary>
public sealed class ChannelPickerViewModel : ViewModelBase
{
    public MainViewModel Main { get; }
    private string pick;

    public ChannelPickerViewModel(MainViewModel main, string start)
    {
        Main = main;
        // Rows are built once, here, from All; their version and Have values are not recomputed if
        // the registry changes while the picker is open.
        Rows = All.Select(c => new Row(this, c.Id, c.Name, AboutOf(main.Service, c.Id, c.About), main.Service.NewestOf(c.Id),
            Has(main.Service.NewestOf(c.Id)))).ToList();
        pick = start;
        GoCommand = new Command(Go, () => Version != null);
        CancelCommand = new Command(() => Main.Modal = null);
    }

    public IReadOnlyList<Row> Rows { get; }
    public Command GoCommand { get; }
    public Command CancelCommand { get; }

    public static string AboutOf(LauncherService service, string id, string about)
    {
        // The follow-the-launcher sentence is added only when Settings has no default channel and
        // this row's id is the service's DefaultChannel; every other case gets the plain
        // translated text.
        if (service.Settings.DefaultChannel != null || service.DefaultChannel != id) return Tr.T(about);
        return Tr.Sentences(Tr.T(about), Tr.T("It follows the launcher until you pick one in Settings."));
    }

    public string Pick
    {
        get => pick;
        set
        {
            // Set reports a change only, so picking the already picked channel raises nothing.
            if (Set(ref pick, value))
            {
                foreach (Row row in Rows) row.Changed();
                RaiseAll("Again", "GoText");
                GoCommand.Changed();
            }
        }
    }

    public static readonly (string Id, string Name, string About)[] All =
    {
        ("stable", Tr.N("Stable"), Tr.N("The tested version. Best for playing.")),
        ("rc", Tr.N("Release candidate"), Tr.N("The next version, to try before it is released.")),
        ("nightly", Tr.N("Nightly"), Tr.N("The newest development build, with every change of the day.")),
    };

    public static string NameOf(string id)
    {
        // With no match FirstOrDefault yields the default tuple, whose Name is null, so an unknown
        // id such as "beta" is shown as "beta" itself.
        string stored = All.FirstOrDefault(c => c.Id == id).Name;
        return stored != null ? Tr.T(stored) : id;
    }

    private string Version => Main.Service.NewestOf(pick);
    private bool Has(string v) => v != null && Main.Service.Registry.Builds.Any(b => b.Version == v);

    public bool Again => Has(Version);

    /// <summary>
    /// A picked channel whose newest version is already registered reads "Rebuild {0}", one not yet
    /// built reads "Continue with {0}", and a channel with no known version reads just "Continue".
    /// </summary>
    public string GoText => Version != null
        ? Tr.F(Again ? "Rebuild {0}" : "Continue with {0}", Versions.Shown(Version))
        : Tr.T("Continue");

    private void Go()
    {
        Main.Modal = null;
        Main.Home.StartBuild(pick);
    }

    public sealed class Row : ViewModelBase
    {
        private ChannelPickerViewModel owner;
        private string id; private string name; private string about; private string version; private bool have;
        public Row(ChannelPickerViewModel owner, string id, string name, string about, string version, bool have)
        {
            this.owner = owner;
            this.id = id;
            this.name = name;
            this.about = about;
            this.version = version;
            this.have = have;
        }

        public string Id => id;
        public string Name => Tr.T(name);
        public string About => about;
        public string Version => version != null ? Versions.Shown(version) : Tr.T("Not found");
        public bool Known => version != null;
        public bool Have => have;
        public bool IsRelease => id == "stable";
        public bool IsCandidate => id == "rc";
        public bool IsNightly => id == "nightly";
        public string Tag => id;

        public bool IsPicked
        {
            get => owner.Pick == id;
            // Clearing is ignored, so a radio button unchecking itself when another row is chosen
            // cannot empty the pick.
            set { if (value) { owner.Pick = id; } }
        }

        public void Changed() => Raise("IsPicked");
    }
}
