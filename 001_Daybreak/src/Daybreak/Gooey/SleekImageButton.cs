/*
 * Image button that swaps to a second bitmap on a red backdrop while the pointer is over it, and
 * raises Click when a mouse button is released on it. A rectangle behind the image pads it by
 * BorderMargin on every side, which enlarges the area that reacts to the pointer, and the image is
 * centred in that area. The Enabled flag gates both the hover changes and Click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Daybreak.Gooey
{
    public class SleekImageButton : SleekElement
    {
        /// <summary>
        /// Padding on each side, measured from the default image: a 16×16 image gives a 40×40
        /// button.
        /// </summary>
        private static int BorderMargin = 12;

        private readonly Size _size;
        private readonly System.Windows.Controls.Image _image;
        private readonly BitmapImage _defaultImage;
        private readonly BitmapImage _hoverImage;
        private readonly Rectangle _background;

        public bool Enabled { get; set; }

        public SleekImageButton(Uri defaultUri, Uri hoverUri)
        {
            Enabled = true;

            _defaultImage = new BitmapImage(defaultUri);
            _hoverImage = new BitmapImage(hoverUri);

            // Filled with Transparent rather than left without a fill, so the padding still
            // receives mouse input.
            _background = new Rectangle
            {
                StrokeThickness = 0,
                Fill = Brushes.Transparent,
                Width = _defaultImage.PixelWidth + BorderMargin * 2,
                Height = _defaultImage.PixelHeight + BorderMargin * 2
            };
            Children.Add(_background);

            _size = new Size(_defaultImage.PixelWidth, _defaultImage.PixelHeight);
            _image = new System.Windows.Controls.Image { Source = _defaultImage };
            Children.Add(_image);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            if (Enabled)
            {
                _image.Source = _hoverImage;
                _background.Fill = new SolidColorBrush(Colors.Red);
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            if (Enabled)
            {
                _image.Source = _defaultImage;
                _background.Fill = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Runs on release of any mouse button, and is skipped entirely when disabled.
        /// </summary>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            if (Enabled)
            {
                OnClick();
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(_defaultImage.PixelWidth + BorderMargin * 2, _defaultImage.PixelHeight + BorderMargin * 2);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Background
            _background.Arrange(new Rect(finalSize));

            // Image
            var imagePosition = new Point(
                Math.Round((finalSize.Width - _defaultImage.PixelWidth) / 2.0D),
                Math.Round((finalSize.Height - _defaultImage.PixelHeight) / 2.0D));
            // Centres the image, rounding to whole units so it lands on pixel boundaries. With a
            // final width of 40 and a 16-pixel image, the offset is (40 - 16) / 2 = 12.
            _image.Arrange(new Rect(imagePosition, _size));

            return _size;
        }

        public event EventHandler Click;

        protected virtual void OnClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}
