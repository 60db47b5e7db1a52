/*
 * Caption strip with a minimise button and a close image button side by side at the top right. It
 * turns their clicks into its own MinimiseClick and CloseClick events, and it can disable the
 * close button.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Daybreak.Gooey
{ 
    public class SleekCaptionBar : StackPanel
    {
        private readonly SleekImageButton _closeButton;

        /// <summary>
        /// Forwards to the close button's Enabled flag. When false, that button neither shows its
        /// hover image nor raises Click, so CloseClick does not fire.
        /// </summary>
        public bool IsCloseButtonEnabled
        {
            get { return _closeButton.Enabled; }
            set { _closeButton.Enabled = value; }
        }

        public SleekCaptionBar()
        {
            Orientation = Orientation.Horizontal;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Top;
            Margin = new Thickness(0, 0, 0, 0);

            var minimizeButton = new SleekImageButton(Assets.GetResourceUri("caption-bar-minimize-default.png"), Assets.GetResourceUri("caption-bar-minimize-on.png"));
            minimizeButton.VerticalAlignment = VerticalAlignment.Top;
            minimizeButton.HorizontalAlignment = HorizontalAlignment.Left;
            minimizeButton.Click += (s, a) => OnMinimiseClick();
            Children.Add(minimizeButton);

            // Children are added in order, so in this right-aligned horizontal panel the close
            // button sits to the right of minimise.
            _closeButton = new SleekImageButton(Assets.GetResourceUri("caption-bar-close-default.png"), Assets.GetResourceUri("caption-bar-close-on.png"));
            _closeButton.VerticalAlignment = VerticalAlignment.Top;
            _closeButton.HorizontalAlignment = HorizontalAlignment.Left;
            _closeButton.Click += (s, a) => OnCloseClick();
            Children.Add(_closeButton);
        }

        public event EventHandler MinimiseClick;

        protected virtual void OnMinimiseClick()
        {
            MinimiseClick?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler CloseClick;

        protected virtual void OnCloseClick()
        {
            CloseClick?.Invoke(this, EventArgs.Empty);
        }
    }
}
