/*
 * Shows one bitmap at its natural pixel size. The size is read once from the loaded image, and
 * both measure and arrange report that size whatever space the parent offers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Daybreak.Gooey
{
    public class SleekImage : SleekElement
    {
        public Size Size { get; }
        public Image Image { get; }

        public SleekImage(Uri uri)
        {
            var bitmap = new BitmapImage(uri);
            Size = new Size(bitmap.PixelWidth, bitmap.PixelHeight);
            Image = new Image { Source = bitmap };
            Children.Add(Image);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return Size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Image.Arrange(new Rect(Size));
            return Size;
        }
    }
}
