/*
 * Window base that notices when the left button, pressed on the window, moves beyond the system's
 * minimum drag distance, and then calls the overridable OnMouseDrag. It also offers ShowWindow to
 * bring the window forward.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Daybreak.Gooey
{
    public class SleekWindow : Window
    {
        /// <summary>
        /// Where the left button went down; null while no press is being tracked.
        /// </summary>
        private Point? _mouseDownPoint;

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.LeftButton == MouseButtonState.Released)
            {
                _mouseDownPoint = null;
            }

            // Leaves the event unhandled so other handlers still see it.
            e.Handled = false;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _mouseDownPoint = e.GetPosition(this);
            }

            e.Handled = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            var currentMousePoint = e.GetPosition(this);
            // Once the threshold is passed, OnMouseDrag runs on every further move while the
            // button stays down, because the start point is cleared only on release.
            if (e.LeftButton == MouseButtonState.Pressed &&
                _mouseDownPoint.HasValue && 
                (Math.Abs(currentMousePoint.X - _mouseDownPoint.Value.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(currentMousePoint.Y - _mouseDownPoint.Value.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                OnMouseDrag(e);
                return;
            }

            e.Handled = false;
        }

        protected virtual void OnMouseDrag(MouseEventArgs e)
        {
            e.Handled = false;
        }

        public void ShowWindow()
        {
            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
            // Setting Topmost and then clearing it raises the window above the others without
            // leaving it pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }
    }
}
