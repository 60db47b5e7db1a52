/*
 * Horizontal line one unit thick in Colours.Black8, spanning all the width offered.
 */
using System.Windows;
using System.Windows.Media;

namespace Daybreak.Gooey
{
    public class SleekRule : SleekElement
    {
        private readonly Brush RuleColour = new SolidColorBrush(Colours.Black8);
        private const double StrokeWidth = 1D;

        protected override Size MeasureOverride(Size availableSize) => new Size(availableSize.Width, StrokeWidth);

        protected override Size ArrangeOverride(Size finalSize) => new Size(finalSize.Width, StrokeWidth);

        protected override void OnRender(DrawingContext dc)
        {
            // Drawn at y = 0.5 so the one-unit pen covers exactly the row from 0 to 1 instead of
            // straddling two rows.
            dc.DrawLine(new Pen(RuleColour, StrokeWidth), new Point(0D, 0.5D), new Point(ActualWidth, 0.50D));
        }
    }
}
