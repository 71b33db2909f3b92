/*
 * Builds the launcher's settings step entirely in code: a footer docked at the bottom holds the
 * time estimate or space warning plus the Back and start buttons, and a scrolling body holds cards
 * for saves, upscaling, install folder, game, startup and an advanced section. Dynamic values come
 * from string-path bindings against the DataContext, and fixed labels go through TExtension via
 * Tr. The styles are added before any control is built and give the class names used below (srow,
 * rtitle, card on/short, chev open) their look. The constructor watches the view model so that
 * opening the advanced section scrolls the body to its end.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using TimeLinkLauncher.ViewModels;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Platform;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using TimeLinkLauncher.Controls;
using Avalonia.Markup.Xaml;

namespace TimeLinkLauncher.Views;

public sealed partial class SettingsStepView : UserControl
{
    /// <summary>
    /// On each DataContext change to a SettingsStepViewModel, a PropertyChanged handler is attached
    /// to that model. The view itself is fully built by InitializeComponent before any handler can
    /// fire, so Body already exists when a scroll is requested.
    /// </summary>
    public SettingsStepView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is SettingsStepViewModel vm)
            {
                vm.PropertyChanged += (_, e) =>
                {
                    // Only AdvancedOpen turning true scrolls the body. Closing the section, or a
                    // change to any other property, leaves the scroll position alone.
                    if (e.PropertyName != nameof(SettingsStepViewModel.AdvancedOpen) || !vm.AdvancedOpen)
                        return;

                    // Let the layout pass run first so ScrollToEnd sees the
                    // expanded content.
                    Dispatcher.UIThread.Post(() => Body.ScrollToEnd(), DispatcherPriority.Background);
                };
            }
        };
    }

    /// <summary>
    /// Lets callers scroll the body directly. It resolves Body through the name scope, so it works
    /// only after the constructor has run.
    /// </summary>
    public void ScrollToEnd() => Body.ScrollToEnd();

    /// <summary>
    /// Builds the whole visual tree in code through BuildContent instead of loading markup.
    /// </summary>
    private void InitializeComponent()
    {
        BuildContent();
    }

    /// <summary>The scrolling body, registered by name in <see cref="BuildContent"/>.</summary>
    private ScrollViewer Body => this.FindControl<ScrollViewer>("Body")!;

    /// <summary>
    /// Styles go in first so the controls built next match them. The footer is added to the
    /// DockPanel before the body: the DockPanel gives its last child the space that is left, so the
    /// body fills whatever the bottom-docked footer does not take.
    /// </summary>
    private void BuildContent()
    {
        AddStyles();

        // The body is registered under "Body" so the Body property can find it with FindControl.
        // It is the only name in this scope.
        var scope = new NameScope();
        var footer = BuildFooter();
        var body = BuildBody();
        scope.Register("Body", body);

        Content = new DockPanel { Children = { footer, body } };

        // The scope is attached to the view, then Complete closes it. Any further name would have
        // to be registered before this point.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Every brush taken from Resource is resolved once, here, and stored as a plain value in the
    /// setter, so these styles keep the colours found at build time.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<Grid>().Class("srow"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 40d),
                new Setter(Layoutable.MarginProperty, new Thickness(14, 8, 14, 8)),
                new Setter(Grid.ColumnSpacingProperty, 16d),
            },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("rtitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Matches only TextBlocks that have both rtitle and off, and adds a fainter foreground on
        // top of the rtitle setters.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("rtitle").Class("off"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("InkFaintText")),
            },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("rdesc"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, Resource("InkSoft")),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });

        // Section labels get 12 units above and 6 below. The SAVES label overrides this with a
        // local margin.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("glabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Resource("InkSoft")),
                new Setter(TextBlock.LetterSpacingProperty, 0.48),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 12, 0, 6)),
            },
        });

        // Cards get the "on" or "short" class to change border and background. "short" is bound to
        // Short on the install card.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class("on"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x595FB08Au)),
                new Setter(Border.BackgroundProperty, new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromUInt32(0x125FB08Au), 0),
                        new GradientStop(Color.FromUInt32(0x045FB08Au), 1),
                    },
                }),
            },
        });

        // Only the border brush changes for "short"; the card's background comes from its other
        // styles.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class("short"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x66E2776Bu)),
            },
        });

        // Gives every chevron an explicit zero rotation, so the "open" style swaps one rotate
        // transform for another.
        Styles.Add(new Style(x => x.OfType<Icon>().Class("chev"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(0deg)")),
            },
        });

        // The chevron turns 180 degrees while "open" is set. That class follows AdvancedOpen, so
        // the arrow flips when the advanced section expands.
        Styles.Add(new Style(x => x.OfType<Icon>().Class("chev").Class("open"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(180deg)")),
            },
        });
    }

    /// <summary>
    /// Two footer columns: the star column holds the note or warning, and the Auto column holds the
    /// buttons at their natural width on the right.
    /// </summary>
    private Grid BuildFooter()
    {
        // timeNote and spaceWarning both sit in column 0 of the footer and overlap. Only their
        // bindings to ShowEstimate and Short keep them from showing over each other.
        var timeNote = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        timeNote.Children.Add(MakeIcon("clock", 15, "InkFaintText"));
        var note = BoundText("Estimate", "note");
        note.VerticalAlignment = VerticalAlignment.Center;
        timeNote.Children.Add(note);
        // The whole clock-and-text group follows ShowEstimate.
        Bound(timeNote, Visual.IsVisibleProperty, "ShowEstimate");

        var spaceWarning = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        spaceWarning.Children.Add(MakeIcon("alert", 16, "Bad"));
        var warningText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The Bad brush is looked up once here and set as a local value, not bound to the
        // resource.
        warningText.SetValue(TextBlock.ForegroundProperty, Resource("Bad"));
        spaceWarning.Children.Add(Bound(warningText, TextBlock.TextProperty, "SpaceWarning"));
        Bound(spaceWarning, Visual.IsVisibleProperty, "Short");

        // The Back label comes through Tr from the "Back" key; its command is bound separately.
        var back = Tr(new Button(), ContentControl.ContentProperty, "Back");
        Bound(back, Button.CommandProperty, "BackCommand");

        // Both icons share one Panel and overlap. "IsUpdate" shows the up arrow, and its negation
        // "!IsUpdate" shows the download icon, so for a true or false value exactly one of them is
        // visible.
        var primaryIcons = new Panel { VerticalAlignment = VerticalAlignment.Center };
        primaryIcons.Children.Add(Bound(new Icon { Kind = "arrowUp", Width = 16, Height = 16 }, Visual.IsVisibleProperty, "IsUpdate"));
        primaryIcons.Children.Add(Bound(new Icon { Kind = "download", Width = 16, Height = 16 }, Visual.IsVisibleProperty, "!IsUpdate"));

        var primaryContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        primaryContent.Children.Add(primaryIcons);
        // The primary button's label text comes from StartText.
        primaryContent.Children.Add(BoundText("StartText"));

        var primary = new Button { Classes = { "primary" }, Content = primaryContent };
        Bound(primary, Button.CommandProperty, "StartCommand");

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(buttons, 1);
        buttons.Children.Add(back);
        buttons.Children.Add(primary);

        // The margin of 14 above keeps the footer apart from the scrolling body.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 14, 0, 0),
        };
        // Dock.Bottom pins the footer to the bottom of the DockPanel built in BuildContent.
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Children.Add(timeNote);
        footer.Children.Add(spaceWarning);
        footer.Children.Add(buttons);
        return footer;
    }

    /// <summary>
    /// The body is one vertical stack: header, saves, the upscaling/install pair, the game card,
    /// the startup card and the advanced card.
    /// </summary>
    private ScrollViewer BuildBody()
    {
        var content = new StackPanel();

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The heading sits in the star column. The "Remembered" note sits in the Auto column,
        // bottom-aligned with 4 units below, so it rests near the heading's lower edge.
        header.Children.Add(Translated("Build settings", "heading"));
        var remembered = Translated("Remembered from your last build", "faint");
        Grid.SetColumn(remembered, 1);
        remembered.VerticalAlignment = VerticalAlignment.Bottom;
        remembered.Margin = new Thickness(0, 0, 0, 4);
        header.Children.Add(remembered);
        content.Children.Add(header);

        content.Children.Add(BuildSavesSection());

        // Two equal star columns with 20 units between them place upscaling on the left and
        // install on the right.
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 20,
        };
        columns.Children.Add(BuildUpscalingSection());
        var install = BuildInstallSection();
        Grid.SetColumn(install, 1);
        columns.Children.Add(install);
        content.Children.Add(columns);

        content.Children.Add(Translated("THE GAME", "glabel"));
        // The dropdown's FuncDataTemplate builds a TextBlock bound to each LanguageChoice's Name.
        content.Children.Add(Card(TwoColumns(
            SettingRow(
                RowText(Translated("Language", "rtitle"), Translated("The game's text.", "rdesc")),
                Dropdown("LanguageChoices", "Language", new FuncDataTemplate<LanguageChoice>((_, _) => BuildLanguageItem()))),
            SettingRow(
                RowText(Translated("Prepare shaders now", "rtitle"), BoundText("PrepareDesc", "rdesc")),
                Switch("Prepare")))));

        content.Children.Add(Translated("STARTING THE GAME", "glabel"));
        content.Children.Add(Card(SettingRow(
            RowText(Translated("Shortcuts open the launcher", "rtitle"), BoundText("ShortcutsDesc", "rdesc")),
            Switch("ShortcutsOpenLauncher"))));

        // The advanced card gets 12 units above it, since no glabel sits over it to provide the
        // gap.
        var advanced = Card(BuildAdvancedSection());
        advanced.Margin = new Thickness(0, 12, 0, 0);
        content.Children.Add(advanced);

        // The margin of −8 and padding of 8 on each side cancel out for the content (−8 + 8 = 0),
        // while the viewer itself, and so its scroll bar, reaches 8 units further out on each
        // side.
        return new ScrollViewer
        {
            Name = "Body",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(-8, 0, -8, 0),
            Padding = new Thickness(8, 0, 8, 4),
            Content = content,
        };
    }

    /// <summary>
    /// The whole saves section, label included, is hidden when ShowSharedSaves is false. The chip always
    /// reads "Shared" and is not bound.
    /// </summary>
    private StackPanel BuildSavesSection()
    {
        var sharedContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        sharedContent.Children.Add(new Icon
        {
            Kind = "check",
            Width = 13,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center,
        });
        sharedContent.Children.Add(Translated("Shared"));

        // The chip is a Border with the classes "chip" and "go" around a check icon and the
        // translated text.
        var shared = new Border
        {
            Classes = { "chip", "go" },
            VerticalAlignment = VerticalAlignment.Center,
            Child = sharedContent,
        };

        // A local margin beats the glabel style's setter, so this label has 8 units above it
        // instead of 12.
        var label = Translated("SAVES", "glabel");
        label.Margin = new Thickness(0, 8, 0, 6);

        var section = new StackPanel();
        section.Children.Add(label);
        section.Children.Add(Card(SettingRow(
            RowText(Translated("Your saves come along", "rtitle"), BoundText("SharedDesc", "rdesc")),
            shared)));
        // The visibility binding goes on the section returned here, so the label and the card hide
        // together.
        return Bound(section, Visual.IsVisibleProperty, "ShowSharedSaves");
    }

    /// <summary>
    /// Both upscaler rows use the same layout. Only the FSR switch is also enabled or disabled by
    /// FsrBuildable, while the DLSS switch is always enabled.
    /// </summary>
    private StackPanel BuildUpscalingSection()
    {
        // The FSR switch keeps its IsChecked binding to Fsr and also has IsEnabled bound to
        // FsrBuildable.
        var fsrSwitch = Switch("Fsr");
        Bound(fsrSwitch, InputElement.IsEnabledProperty, "FsrBuildable");

        var rows = new StackPanel();
        // The product name is passed as plain text and is never translated. The blurb and the
        // accepted text are translation keys, and the other arguments are binding paths.
        rows.Children.Add(UpscalerRow(
            "NVIDIA DLSS",
            "DlssYourGpu",
            "For GeForce RTX cards. ",
            "DlssAccepted",
            "NVIDIA's licence accepted",
            "DlssLine",
            Switch("Dlss")));
        // A divider border separates the two upscaler rows inside one card.
        rows.Children.Add(new Border { Classes = { "divider" } });
        rows.Children.Add(UpscalerRow(
            "AMD FSR 4",
            "FsrYourGpu",
            "For Radeon RX 6000 and newer, fastest on RX 9000. ",
            "FsrAccepted",
            "AMD's licence accepted",
            "FsrLine",
            fsrSwitch));

        var section = new StackPanel();
        section.Children.Add(Translated("UPSCALING", "glabel"));
        section.Children.Add(Card(rows));
        return section;
    }

    /// <summary>
    /// Builds a setting row with the toggle on the right. The title is the name plus a "Your GPU"
    /// chip shown by gpuPath. The details are a wrap panel holding the blurb, then either the
    /// accepted mark or the note.
    /// </summary>
    private Grid UpscalerRow(string name, string gpuPath, string blurbKey, string acceptedPath, string acceptedKey, string notePath, ToggleButton toggle)
    {
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        title.Children.Add(new TextBlock { Classes = { "rtitle" }, Text = name });
        var gpuChip = new Border
        {
            Classes = { "chip", "quiet", "small" },
            Child = Translated("Your GPU"),
        };
        title.Children.Add(Bound(gpuChip, Visual.IsVisibleProperty, gpuPath));

        var blurb = Translated(blurbKey, "rdesc");
        // The blurb and the note keep NoWrap, so the WrapPanel moves whole pieces to the next line
        // instead of breaking text inside them.
        blurb.TextWrapping = TextWrapping.NoWrap;

        var accepted = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        accepted.Children.Add(MakeIcon("check", 12, "Go"));
        var acceptedText = Translated(acceptedKey);
        acceptedText.FontSize = 12;
        acceptedText.SetValue(TextBlock.ForegroundProperty, Resource("Go"));
        accepted.Children.Add(acceptedText);
        Bound(accepted, Visual.IsVisibleProperty, acceptedPath);

        var note = BoundText(notePath, "rdesc");
        note.TextWrapping = TextWrapping.NoWrap;
        // The negated path, for example "!DlssAccepted", shows the note exactly when the accepted
        // mark is hidden.
        Bound(note, Visual.IsVisibleProperty, "!" + acceptedPath);

        var details = new WrapPanel();
        details.Children.Add(blurb);
        details.Children.Add(accepted);
        details.Children.Add(note);

        return SettingRow(RowText(title, details), toggle);
    }

    /// <summary>
    /// The install card shows the folder with its Change button, then a space meter row under it.
    /// </summary>
    private StackPanel BuildInstallSection()
    {
        // Shows the short InstallDir text, with InstallDirFull as its tooltip.
        var path = PathText("InstallDir", "InstallDirFull");
        path.Margin = new Thickness(0, 2, 0, 0);

        // Two bars share this spot. The usage bar shows MeterFraction while space is enough. The other
        // is pinned at Value 1 in the Bad brush and shows only when space is short, so a shortfall
        // always reads as a full red bar.
        var usage = new Bar { Width = 120, VerticalAlignment = VerticalAlignment.Center };
        Bound(usage, Bar.ValueProperty, "MeterFraction");
        usage.SetValue(Bar.FillProperty, Resource("Go"));
        Bound(usage, Visual.IsVisibleProperty, "!Short");

        var full = new Bar { Width = 120, Value = 1, VerticalAlignment = VerticalAlignment.Center };
        full.SetValue(Bar.FillProperty, Resource("Bad"));
        Bound(full, Visual.IsVisibleProperty, "Short");

        var spaceInfo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The alert icon shows only when Short is true; the meter text beside it shows in both
        // cases.
        spaceInfo.Children.Add(Bound(MakeIcon("alert", 14, "Bad"), Visual.IsVisibleProperty, "Short"));
        var spaceText = new TextBlock { FontSize = 12, Classes = { "tnum" } };
        spaceText.SetValue(TextBlock.ForegroundProperty, Resource("InkSoft"));
        // The "bad" class follows Short, so the text restyles without a second TextBlock.
        spaceText.BindClass("bad", new Binding("Short"), null);
        spaceInfo.Children.Add(Bound(spaceText, TextBlock.TextProperty, "MeterText"));

        var space = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(14, 0, 14, 12),
        };
        space.Children.Add(usage);
        space.Children.Add(full);
        space.Children.Add(spaceInfo);

        var rows = new StackPanel();
        rows.Children.Add(SettingRow(
            RowText(Translated("Game folder", "rtitle"), path),
            ChangeButton("ChangeInstallCommand")));
        // The meter row is not a SettingRow, so its own 14-unit side margins line it up with the
        // srow rows above.
        rows.Children.Add(space);

        var card = Card(rows);
        // Binding the "short" class to Short gives the whole card the red border style while space
        // is short.
        card.BindClass("short", new Binding("Short"), null);

        var section = new StackPanel();
        section.Children.Add(Translated("INSTALL", "glabel"));
        section.Children.Add(card);
        return section;
    }

    /// <summary>
    /// A full-width button row toggles the section, and the details below it stay collapsed until
    /// AdvancedOpen is true.
    /// </summary>
    private StackPanel BuildAdvancedSection()
    {
        var summary = BoundText("AdvancedDesc", "rdesc");
        summary.TextWrapping = TextWrapping.NoWrap;
        summary.TextTrimming = TextTrimming.CharacterEllipsis;

        // The chevron turns only through its "open" class, which is bound to AdvancedOpen.
        var chevron = new Icon { Classes = { "chev" } };
        Grid.SetColumn(chevron, 1);
        chevron.BindClass("open", new Binding("AdvancedOpen"), null);
        chevron.Kind = "chevron";
        chevron.Width = 18;
        chevron.Height = 18;
        chevron.SetValue(Icon.ForegroundProperty, Resource("InkSoft"));
        chevron.VerticalAlignment = VerticalAlignment.Center;
        chevron.Margin = new Thickness(0, 0, 2, 0);

        var toggleContent = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16,
            MinHeight = 34,
            Margin = new Thickness(14, 6, 14, 6),
        };
        toggleContent.Children.Add(RowText(Translated("Advanced", "rtitle"), summary));
        toggleContent.Children.Add(chevron);

        // The whole header row is one button. The chevron and the details react only to
        // AdvancedOpen, so AdvancedCommand must change that property for the section to open or
        // close.
        var toggle = new Button { Classes = { "row" }, Content = toggleContent };
        Bound(toggle, Button.CommandProperty, "AdvancedCommand");

        // A fixed translated key, shown right after the build path in the same wrap panel.
        var sizeNote = Translated(", 45 GB while building", "rdesc");
        sizeNote.TextWrapping = TextWrapping.NoWrap;
        sizeNote.VerticalAlignment = VerticalAlignment.Center;

        // Shows the Work path, with WorkFull as its tooltip.
        var buildPath = PathText("Work", "WorkFull");
        buildPath.VerticalAlignment = VerticalAlignment.Center;

        var buildFiles = new WrapPanel();
        buildFiles.Children.Add(buildPath);
        buildFiles.Children.Add(sizeNote);

        var details = new StackPanel();
        details.Children.Add(new Border { Classes = { "divider" } });
        // Memory and worker dropdowns both use Choice items, and their templates show each item's
        // Label.
        details.Children.Add(TwoColumns(
            SettingRow(
                RowText(Translated("Build memory", "rtitle"), BoundText("MemoryDesc", "rdesc")),
                Dropdown("MemoryChoices", "Memory", new FuncDataTemplate<Choice>((_, _) => BuildMemoryChoiceItem()))),
            SettingRow(
                RowText(Translated("Build workers", "rtitle"), BoundText("WorkersDesc", "rdesc")),
                Dropdown("WorkerChoices", "Workers", new FuncDataTemplate<Choice>((_, _) => BuildWorkerChoiceItem())))));
        details.Children.Add(new Border { Classes = { "divider" } });
        details.Children.Add(SettingRow(
            RowText(Translated("Build files", "rtitle"), buildFiles),
            ChangeButton("ChangeWorkCommand")));
        // The details stay built but hidden until AdvancedOpen is true. Toggling only flips
        // visibility, so bindings and selections survive collapsing.
        Bound(details, Visual.IsVisibleProperty, "AdvancedOpen");

        var section = new StackPanel();
        section.Children.Add(toggle);
        section.Children.Add(details);
        return section;
    }

    /// <summary>
    /// Lays out two rows side by side in a "*,20,*" grid. The left row sits in column 0 with a
    /// 1-unit line on its right edge. The right row spans the 20-unit gap and the second star
    /// column, and its left margin of 34 (20 + 14) starts its content 14 units past the gap,
    /// matching srow's inner margin.
    /// </summary>
    private Grid TwoColumns(Grid left, Grid right)
    {
        var leftCell = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = left,
        };
        // The dividing line uses the GlassLine brush, resolved once here.
        leftCell.SetValue(Border.BorderBrushProperty, Resource("GlassLine"));

        // Setting the right row's column and margin locally changes the row that was passed in,
        // and the local margin replaces the one from the srow style.
        Grid.SetColumn(right, 1);
        Grid.SetColumnSpan(right, 2);
        right.Margin = new Thickness(34, 8, 14, 8);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,*") };
        grid.Children.Add(leftCell);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Wraps a control in a Border with the "card" class; the on and short styles build on that
    /// class.
    /// </summary>
    private static Border Card(Control child) => new Border { Classes = { "card" }, Child = child };

    /// <summary>
    /// The label fills the star column and the action takes the Auto column. Grid.SetColumn is
    /// called on the action passed in, so each action control belongs to a single row.
    /// </summary>
    private static Grid SettingRow(Control label, Control action)
    {
        var row = new Grid
        {
            Classes = { "srow" },
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        Grid.SetColumn(action, 1);
        row.Children.Add(label);
        row.Children.Add(action);
        return row;
    }

    /// <summary>
    /// Stacks the given lines, usually a title and a description, with 1 unit between them, centred
    /// vertically in the row.
    /// </summary>
    private static StackPanel RowText(params Control[] lines)
    {
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        panel.Children.AddRange(lines);
        return panel;
    }

    /// <summary>
    /// A ToggleButton with the "switch" class. Avalonia binds IsChecked two-way by default, so
    /// flipping the switch writes back to the path.
    /// </summary>
    private static ToggleButton Switch(string path)
    {
        var toggle = new ToggleButton { Classes = { "switch" }, VerticalAlignment = VerticalAlignment.Center };
        return Bound(toggle, ToggleButton.IsCheckedProperty, path);
    }

    /// <summary>
    /// A small button labelled from the "Change…" key and bound to the given command path.
    /// </summary>
    private static Button ChangeButton(string commandPath)
    {
        var button = Tr(new Button { Classes = { "small" } }, ContentControl.ContentProperty, "Change…");
        Bound(button, Button.CommandProperty, commandPath);
        button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    /// <summary>
    /// ItemsSource and SelectedItem are bound by path; Avalonia binds SelectedItem two-way by
    /// default, so a pick writes back to the view model.
    /// </summary>
    private static ComboBox Dropdown(string itemsPath, string selectedPath, IDataTemplate template)
    {
        var box = new ComboBox { Classes = { "dd" } };
        Bound(box, ItemsControl.ItemsSourceProperty, itemsPath);
        Bound(box, SelectingItemsControl.SelectedItemProperty, selectedPath);
        box.VerticalAlignment = VerticalAlignment.Center;
        box.ItemTemplate = template;
        return box;
    }

    /// <summary>
    /// Shows the short path as text and the full path as a tooltip, both bound.
    /// </summary>
    private TextBlock PathText(string textPath, string tipPath)
    {
        var text = new TextBlock { Classes = { "mono", "path" } };
        text.SetValue(TextBlock.ForegroundProperty, Resource("InkSoft"));
        Bound(text, TextBlock.TextProperty, textPath);
        return Bound(text, ToolTip.TipProperty, tipPath);
    }

    /// <summary>
    /// A null brushKey leaves Foreground unset. Every call in this view passes a key.
    /// </summary>
    private Icon MakeIcon(string kind, double size, string? brushKey)
    {
        var icon = new Icon { Kind = kind, Width = size, Height = size };
        if (brushKey is not null)
            icon.SetValue(Icon.ForegroundProperty, Resource(brushKey));
        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }

    /// <summary>
    /// Adds the classes, then lets Tr fill the text from the translation key.
    /// </summary>
    private static TextBlock Translated(string key, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        return Tr(text, TextBlock.TextProperty, key);
    }

    /// <summary>
    /// Adds the classes, then binds Text to the given view-model path.
    /// </summary>
    private static TextBlock BoundText(string path, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        return Bound(text, TextBlock.TextProperty, path);
    }

    /// <summary>
    /// Returns its target, so creation, binding and insertion can be nested in one expression.
    /// </summary>
    private static T Bound<T>(T target, AvaloniaProperty property, string path) where T : AvaloniaObject
    {
        target.Bind(property, new Binding(path));
        return target;
    }

    /// <summary>
    /// TExtension is asked for a value with a provider that supplies no services. A binding result
    /// is bound, so the text can change later; any other result is set once as a fixed value.
    /// </summary>
    private static T Tr<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        var value = new TExtension(key).ProvideValue(NoServices.Instance);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        return target;
    }

    /// <summary>
    /// Searches this control first, then the application. This runs while the view is still being
    /// built and has no parent, so app-wide keys are found through Application.Current. Returns
    /// null if neither lookup finds the key.
    /// </summary>
    private object? Resource(string key)
    {
        if (this.TryFindResource(key, out var value))
            return value;
        return Application.Current is { } app && app.TryFindResource(key, out value) ? value : null;
    }

    /// <summary>
    /// Answers every service request with null; only Tr uses it, as the provider for TExtension.
    /// </summary>
    private sealed class NoServices : IServiceProvider
    {
        public static readonly NoServices Instance = new();

        public object? GetService(Type serviceType) => null;
    }

    /// <summary>
    /// Item templates: language items show Name, and memory and worker items show Label.
    /// </summary>
    private static TextBlock BuildLanguageItem() => BoundText("Name");

    private static TextBlock BuildMemoryChoiceItem() => BoundText("Label");

    private static TextBlock BuildWorkerChoiceItem() => BoundText("Label");
}
