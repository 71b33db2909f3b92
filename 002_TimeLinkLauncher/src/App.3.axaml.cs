using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace TimeLinkLauncher
{
    public sealed partial class App : Application
    {
        private const string FocusRingResourceKey = "FocusRing";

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

        /// <summary>
        /// A margin of -4 on a 100x40 control yields a 108x48 ring; the inset variants' +2 keeps
        /// the ring inside instead.
        /// </summary>
        private static Border CreateFocusRing(Thickness margin, double cornerRadius)
        {
            var ring = new Border
            {
                Margin = margin,
                CornerRadius = new CornerRadius(cornerRadius),
                BorderThickness = new Thickness(2),
            };
            // Negative margins push the ring past the control's edges, so the adorner layer must
            // not clip it or those outer pixels would be cut off.
            AdornerLayer.SetIsClipEnabled(ring, false);
            // If there is no current application or the key is not found, the brush is null and
            // the ring draws nothing.
            ring.BorderBrush = Current?.FindResource(FocusRingResourceKey) as IBrush;
            return ring;
        }
    }
}
