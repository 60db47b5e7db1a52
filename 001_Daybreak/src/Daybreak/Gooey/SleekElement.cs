/*
 * Base element that hosts a list of children. The collection is created with this element as
 * visual parent, and the two overrides expose the children to the visual tree in insertion order.
 * Subclasses measure and arrange the children themselves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Daybreak.Gooey
{
    public class SleekElement : FrameworkElement
    {
        protected readonly UIElementCollection Children;

        public SleekElement()
        {
            SnapsToDevicePixels = true;
            Children = new UIElementCollection(this, null);
        }

        protected override int VisualChildrenCount => Children.Count;

        protected override Visual GetVisualChild(int index) => Children[index];
    }
}
