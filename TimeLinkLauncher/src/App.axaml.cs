/*
 * Starts the launcher. Main either runs a console smoke test, or stops with the exit code
 * Program.Start returns, or starts the Avalonia desktop lifetime and releases the lock after it
 * ends. On startup the framework calls Initialize, which loads the XAML and then adds palette
 * brushes, role aliases, fonts and templates built in code. OnFrameworkInitializationCompleted
 * then opens the launcher service, sets the UI language and shows the main window for the parsed
 * start request. The focus adorner factories build border rings whose brush comes from the
 * FocusRing resource, so they depend on AddThemeResources having run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using TimeLinkLauncher.Controls;
using TimeLinkLauncher.Interfaces;
using Spinner = TimeLinkLauncher.Controls.Spinner;
using TimeLinkLauncher.ViewModels;
using TimeLinkLauncher.Views;

namespace TimeLinkLauncher;

public sealed partial class App : Avalonia.Application
{
    /// <summary>
    /// Base URI against which the font sources in AddThemeResources are resolved.
    /// </summary>
    private static readonly Uri ThemeBaseUri = new("avares://TimeLinkLauncher/App.axaml");

    /// <summary>
    /// Colours in the ARGB layout read by Color.FromUInt32. Entry i becomes resource
    /// ThemeBrush{i+1}, so the first entry is ThemeBrush1 and the 48th is ThemeBrush48.
    /// </summary>
    private static readonly uint[] ThemeBrushColors =
    {
        0xFF14161A, 0xFF1C1F24, 0xFF23272D, 0xFF2C3037, 0xFF3D434C, 0xFFEDEFF2,
        0xFFA2A9B3, 0xFF6E7681, 0xFF3D63E6, 0xFF4B70F0, 0xFFDFE6FF, 0xFF5FB08A,
        0xFF70C09A, 0xFF06150E, 0xFFE2B86B, 0xFFE2776B, 0xFF5FB08A, 0x0DFFFFFF,
        0x17FFFFFF, 0x17FFFFFF, 0x2AFFFFFF, 0x265FB08A, 0x26E2776B, 0x1FE2B86B,
        0x333D63E6, 0xFF8A919B, 0x0DFFFFFF, 0x14FFFFFF, 0x08FFFFFF, 0x1FFFFFFF,
        0x33FFFFFF, 0x40FFFFFF, 0x08FFFFFF, 0x40FFFFFF, 0x12FFFFFF, 0x14FFFFFF,
        0x80FFFFFF, 0xFFB9C8FF, 0x143D63E6, 0x0FFFFFFF, 0x05FFFFFF, 0xFF3357D0,
        0xFF539C7A, 0xFFEC8B80, 0xFFD2685C, 0xFFC42B1C, 0xFFA8261A, 0xFF93AAFF,
    };

    /// <summary>
    /// The names styles and views read, each given the palette brush of its role (the number is N of ThemeBrushN).
    /// </summary>
    private static readonly (string Name, int Brush)[] ThemeBrushRoles =
    {
        ("Raised", 3), ("LineStrong", 5), ("Ink", 6), ("InkSoft", 7), ("InkFaint", 8), ("Brand", 9), ("Accent", 9),
        ("BrandStrong", 10), ("InkInverse", 11), ("AccentFg", 11), ("Go", 12), ("Warn", 15), ("Bad", 16),
        ("Glass", 18), ("GlassLine", 19), ("InkLine", 20), ("GlassFillStrong", 21), ("GoSoft", 22), ("BadSoft", 23),
        ("WarnSoft", 24), ("BrandSoft", 25), ("InkFaintText", 26), ("FieldFill", 27), ("GlassPress", 28),
        ("QuietFill", 29), ("FieldLine", 30), ("FieldLineStrong", 31), ("GlassLineStrong", 32), ("TickLine", 34),
        ("QuietLine", 35), ("SoftNum", 36), ("BrandInk", 38), ("InfoInk", 38), ("FocusRing", 48),
    };

    /// <summary>
    /// Exactly one of three paths runs: the smoke test, an early exit with the code from
    /// Program.Start, or the desktop UI. Only the UI path reaches ReleaseLock, and it does so after
    /// the window lifetime has returned.
    /// </summary>
    public static void Main(string[] args)
    {
        if (args.Contains("--smoke-test"))
        {
            RunSmokeTest();
            return;
        }

        // A non-null code ends the process without building any UI; ShowMainWindow is handed over
        // as the callback.
        if (Program.Start(args, ShowMainWindow) is { } code)
        {
            Environment.ExitCode = code;
            return;
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        Program.ReleaseLock();
    }

    /// <summary>Brings the window forward when a second start asks for it.</summary>
    private static void ShowMainWindow() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        // Does nothing when there is no desktop lifetime or no main window yet; Post runs this
        // body on the UI thread whichever thread calls it.
        if ((Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is not { } window) return;
        window.Show();
        // A minimized window is set back to Normal before Activate.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    });

    public override void Initialize()
    {
        // The markup loads first, so the resources added afterwards replace any entry with the
        // same key that the markup defined.
        AvaloniaXamlLoader.Load(this);
        AddThemeResources();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var service = LauncherService.Open();
            // The language is set before the view model and the window are created.
            Core.Tr.Use(service.Settings.UiLanguageOr(SystemLanguage.Name()));
            // Null arguments become an empty list, and the shortcut flag is passed as true only
            // when the setting equals true.
            var start = Core.StartRequest.Parse(desktop.Args ?? []).ForShortcuts(service.Settings.ShortcutsOpenLauncher == true);
            var vm = new MainViewModel(service, start);
            desktop.MainWindow = new MainWindow { DataContext = vm };

            // The check is started without awaiting so the window shows at once; its exceptions
            // are not observed here.
            if (service.Settings.CheckUpdates) _ = vm.Home.CheckReleasesAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Key read by CreateFocusRing; AddThemeResources maps it to ThemeBrush48.
    /// </summary>
    private const string FocusRingResourceKey = "FocusRing";

    /// <summary>
    /// The factories differ only in margin and corner radius. A margin of -4 draws the ring 4
    /// pixels outside the control, while Thickness(2) draws it 2 pixels inside.
    /// </summary>
    internal static Control CreateLargeFocusAdorner()
        => CreateFocusRing(new Thickness(-4), 14);

    internal static Control CreateNarrowFocusAdorner()
        => CreateFocusRing(new Thickness(-4, -2, -4, -2), 6);

    internal static Control CreateInsetFocusAdorner()
        => CreateFocusRing(new Thickness(2), 6);

    internal static Control CreateCardFocusAdorner()
        => CreateFocusRing(new Thickness(-4), 15);

    internal static Control CreateMediumFocusAdorner()
        => CreateFocusRing(new Thickness(-4, -3, -4, -3), 6);

    internal static Control CreateSecondaryInsetFocusAdorner()
        => CreateFocusRing(new Thickness(2), 6);

    internal static Control CreatePanelFocusAdorner()
        => CreateFocusRing(new Thickness(-4), 12);

    private static Border CreateFocusRing(Thickness margin, double cornerRadius)
    {
        var ring = new Border
        {
            Margin = margin,
            CornerRadius = new CornerRadius(cornerRadius),
            BorderThickness = new Thickness(2),
        };
        // A negative margin puts part of the ring outside the control, so adorner clipping is
        // turned off to keep that part visible.
        AdornerLayer.SetIsClipEnabled(ring, false);
        // The brush is looked up once, when the ring is made. With no current app or no FocusRing
        // resource it stays null, and the ring draws no border.
        ring.BorderBrush = Current?.FindResource(FocusRingResourceKey) as IBrush;
        return ring;
    }

    /// <summary>
    /// Standard desktop setup: platform backend detection, the bundled Inter font and logging to
    /// Trace.
    /// </summary>
    private static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    private void AddThemeResources()
    {
        // Index i is stored as ThemeBrush{i+1}; for example, ThemeBrushColors[0] becomes
        // ThemeBrush1.
        for (var i = 0; i < ThemeBrushColors.Length; i++)
            Resources[$"ThemeBrush{i + 1}"] = new SolidColorBrush(Color.FromUInt32(ThemeBrushColors[i]));
        // Runs after the numbered loop because each role reads its numbered entry. Roles share the
        // brush object, so ("Brand", 9) and ("Accent", 9) both point at ThemeBrush9, built from
        // ThemeBrushColors[8].
        foreach (var (name, brush) in ThemeBrushRoles)
            Resources[name] = Resources[$"ThemeBrush{brush}"];
        Resources["RadiusControl"] = new CornerRadius(9);

        // +tnum asks the font for tabular figures, so every digit takes the same width.
        Resources["TabularNumbers"] = new FontFeatureCollection { FontFeature.Parse("+tnum") };
        // The mono list is tried from left to right and ends at the generic monospace family.
        Resources["UiFontFamily"] = new FontFamily(ThemeBaseUri, "fonts:Inter#Inter");
        Resources["MonoFontFamily"] = new FontFamily(ThemeBaseUri, "Cascadia Mono, Consolas, JetBrains Mono, DejaVu Sans Mono, monospace");
        // Mono is an alias that holds the same FontFamily object.
        Resources["Mono"] = Resources["MonoFontFamily"];
        Resources["BorderedContentTemplate"] = CreateBorderedContentTemplate();

        // The template is applied through a style built in code, which matches BusyContent
        // controls throughout the app.
        Styles.Add(new Style(x => x.OfType<BusyContent>())
        {
            Setters = { new Setter(TemplatedControl.TemplateProperty, CreateBusyContentTemplate()) }
        });
    }

    private static IControlTemplate CreateBorderedContentTemplate()
        => new FuncControlTemplate<ContentControl>((_, scope) =>
        {
            // The parts are registered as Bd and Content in the template name scope so they can be
            // found by name. Each TemplateBinding forwards the matching property of the templated
            // control.
            var border = new Border { Name = "Bd" }.RegisterInNameScope(scope);
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

            var content = new ContentPresenter { Name = "Content" }.RegisterInNameScope(scope);
            border.Child = content;
            content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            content.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            content.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            content.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            content.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            content.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

            return border;
        });

    private static IControlTemplate CreateBusyContentTemplate()
        => new FuncControlTemplate<BusyContent>((_, scope) =>
        {
            var panel = new Panel();

            var idle = new ContentPresenter { Name = "Idle" }.RegisterInNameScope(scope);
            panel.Children.Add(idle);
            idle.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            idle.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            idle.Bind(Visual.IsVisibleProperty, new TemplateBinding(BusyContent.IsBusyProperty) { Converter = BoolConverters.Not });
            // These values are set at template priority, the level a markup template uses.
            idle.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            idle.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);

            // Idle content and the busy row share one Panel in the centre; one of them shows at a time.
            var busy = new StackPanel { Name = "Busy" }.RegisterInNameScope(scope);
            panel.Children.Add(busy);
            busy.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            busy.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            // The busy row shows while IsBusy is set, in place of the idle content.
            busy.Bind(Visual.IsVisibleProperty, new TemplateBinding(BusyContent.IsBusyProperty));
            busy.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            busy.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);

            var spinner = new Spinner();
            busy.Children.Add(spinner);
            spinner.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            var text = new TextBlock();
            busy.Children.Add(text);
            // A null BusyText leaves the busy row showing only the spinner.
            text.Bind(TextBlock.TextProperty, new TemplateBinding(BusyContent.BusyTextProperty));
            text.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            return panel;
        });


    // Minimal headless check: register providers, enumerate workspaces, and exit with status
    private static void RunSmokeTest()
    {
        try
        {
            // Pane tags are gathered per provider. A provider that appears twice makes
            // ToDictionary throw, and the catch below reports that with exit code 1.
            var tabs = TimeLinkLauncherLib.ListTabsFast();
            var mapping = tabs.ToDictionary(t => t.Provider, t => t.Panes.Select(p => p.Tag).ToArray());

            static void Section(string title)
            {
                Console.WriteLine();
                Console.WriteLine($"== {title} ==");
            }

            // Keys are left-aligned in 14 columns, so KV("key", null) prints "  key" padded to 14
            // characters, then a colon, then nothing.
            static void KV(string k, string? v)
                => Console.WriteLine($"  {k,-14}: {v}");

            static void Bullets(IEnumerable<string> items)
            {
                foreach (var s in items) Console.WriteLine($"  - {s}");
            }

            Section("SMOKE TEST");

            Section("Providers/tags");

            // Each provider prints as "provider: tag1,tag2", with an empty list used when the tags
            // are null.
            Bullets(mapping.Select(kv => kv.Key + ": " + string.Join(",", kv.Value ?? Array.Empty<string>())));

            // Ancestor chain check (if run from a tvtlg workspace)
            var opt = Environment.GetEnvironmentVariable("TVTL_SMOKE_OPTION");
            // Either variable may be unset, and a null value is passed as is to
            // DetectProjectKeyWithOption.
            var dir = Environment.GetEnvironmentVariable("TVTL_SMOKE_WD");
            var (key, root) = InterfaceDetector.DetectProjectKeyWithOption(dir, opt);
            var chain = key is null
                ? Array.Empty<(string Key, string Root)>()
                : InterfaceDetector.FindAllAncestorsForKey(key);
            if (key is not null) KV("test", "okay"); else KV("key", null);

            // If TVTL_SMOKE_OPTION is set, ensure resolver matches the chosen workspace exactly
            if (key is not null && !string.IsNullOrWhiteSpace(opt))
            {
                // The resolved folder name is printed and written, together with its inputs, to
                // tvtl_smoke_resolved.txt in the current directory, replacing any earlier file.
                // The full path is then compared ordinally with the detected root.
                var resRoot = InterfaceDetector.GetProjectDirForKeyWithOption(key, dir, opt);
                var resFile = resRoot is null ? null : Path.GetFileName(resRoot);
                KV("resolved-opt", resFile);
                File.WriteAllText("tvtl_smoke_resolved.txt",
                    $"key={key}{Environment.NewLine}resolved={resFile}{Environment.NewLine}dir={dir}{Environment.NewLine}opt={opt}{Environment.NewLine}");
                if (!string.Equals(resRoot, root, StringComparison.Ordinal))
                    Console.WriteLine("  ! resolver did not pick the chosen workspace");
            }

            // For each tab, IDE panes are mapped from tag to computed command, and only the first
            // pair per tab is kept. A tab with no IDE pane, or two tabs with the same first tag,
            // throws and ends in the catch.
            var launchCmds = tabs
                .Select(tab => tab.Panes
                    .Where(p => p.IsIde)
                    .ToDictionary(p => p.Tag, p => ProviderLauncher.ComputeCommandFor(p.Tag)))
                .ToDictionary(t => t.Keys.First(), t => t.Values.First());

            Section("Launch commands");

            Bullets(launchCmds.Select(kv => $"{kv.Key}: {kv.Value}"));


            Console.WriteLine();
        }
        catch (Exception ex)
        {
            // Any failure prints one error line and sets exit code 1; a successful run leaves
            // ExitCode unchanged.
            Console.WriteLine($"SMOKE: ERROR {ex.Message}");
            Console.WriteLine();
            Environment.ExitCode = 1;
        }
    }
}
