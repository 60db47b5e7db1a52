/*
 * A clickable button with rounded corners that shows one line of centred text in the shared button
 * style. The constructor puts the text block inside a border and adds that border as the element's
 * only child. Measure and arrange are passed straight to the border, mouse enter and leave swap
 * its background brush, and a mouse release raises Click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Daybreak.Gooey
{
    public class SleekTextButton : SleekElement
    {
        private static readonly Color DefaultColour = Colours.Blue1;
        private static readonly Color HoverColour = Colours.Blue2;

        private readonly Border _background;
        private readonly TextBlock _textBlock;

        public string Text
        {
            get { return _textBlock.Text; }
            set { _textBlock.Text = value; }
        }

        public SleekTextButton()
        {
            _textBlock = new TextBlock
            {
                Style = Assets.ButtonTextStyle(),
                TextAlignment = TextAlignment.Center
            };

            _background = new Border
            {
                CornerRadius = new CornerRadius(2D),
                Background = new SolidColorBrush(DefaultColour),
                Child = _textBlock
            };
            Children.Add(_background);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            _background.Background = new SolidColorBrush(HoverColour);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _background.Background = new SolidColorBrush(DefaultColour);
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            // Click is raised on any mouse release over the button, in the tunnelling phase, and
            // the base handler is not called.
            OnClick();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            _background.Measure(availableSize);
            // The button asks for exactly the size that the border and its text ask for.
            return _background.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The border is stretched over the whole slot, even when the slot is larger than it
            // asked for.
            _background.Arrange(new Rect(finalSize));
            return finalSize;
        }

        public event EventHandler Click;

        protected virtual void OnClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}
