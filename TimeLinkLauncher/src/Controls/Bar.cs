using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TimeLinkLauncher.Controls;

/// <summary>
/// A thin progress bar: <see cref="Value"/> from 0 to 1 filled with <see cref="Fill"/>, with a notch at each fraction
/// in <see cref="Notches"/>.
/// </summary>
public class Bar : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<Bar, double>(nameof(Value));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<Bar, IBrush?>(nameof(Fill));

    public static readonly StyledProperty<IReadOnlyList<double>?> NotchesProperty =
        AvaloniaProperty.Register<Bar, IReadOnlyList<double>?>(nameof(Notches));

    static readonly IBrush Track = new SolidColorBrush(Color.FromArgb(0x2A, 0xFF, 0xFF, 0xFF));

    static Bar()
    {
        AffectsRender<Bar>(ValueProperty, FillProperty, NotchesProperty);
        HeightProperty.OverrideDefaultValue<Bar>(6);
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public IReadOnlyList<double>? Notches
    {
        get => GetValue(NotchesProperty);
        set => SetValue(NotchesProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        var radius = h / 2;
        context.DrawRectangle(Track, null, new Rect(0, 0, w, h), radius, radius);
        var done = System.Math.Clamp(Value, 0, 1) * w;
        if (done > 0) context.DrawRectangle(Fill, null, new Rect(0, 0, done, h), radius, radius);
        foreach (var n in Notches ?? [])
            context.DrawRectangle(Brushes.Black, null, new Rect(n * w - 1, 0, 2, h));
    }
}
