/*
 * Thin rounded bar that shows progress in one of two ways: as a blue fill over grey, set through
 * ProgressValue, or, after SetIndeterminate, as a pulse that slides endlessly from left to right.
 * The fill is one four-stop gradient brush used as the background of a clipping Border. The pulse
 * is a nested element placed inside that Border, whose rounded clip hides whatever slides past its
 * edges.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Daybreak.Gooey
{
    public class SleekProgressBar : SleekElement
    {
        private static readonly Color BlueColour = Colours.Blue2;
        private static readonly Color GreyColour = Colours.Black9;

        private const double BarHeight = 4D;
        private const double CornerRadius = 2D;

        private readonly LinearGradientBrush _progressBackground;
        private readonly Border _progressBorder;

        /// <summary>
        /// Write-only. It clamps the value to 0–1 and moves the two middle stops to the same
        /// offset, which gives a hard edge between blue and grey. For example, 0.4 paints blue over
        /// the first 40% of the width and grey after it; -0.2 becomes 0 (all grey) and 1.5 becomes
        /// 1 (all blue).
        /// </summary>
        public double ProgressValue
        {
            set
            {
                var clampedValue = Math.Min(Math.Max(value, 0D), 1D);
                _progressBackground.GradientStops[1].Offset = clampedValue;
                _progressBackground.GradientStops[2].Offset = clampedValue;
            }
        }

        /// <summary>
        /// Zeroes the fill so the bar is all grey, then puts a new pulse in the Border in place of
        /// any previous child and starts its looping animation.
        /// </summary>
        public void SetIndeterminate()
        {
            ProgressValue = 0;
            var pulse = new SleekProgressPulse();
            _progressBorder.Child = pulse;
            pulse.Animate();
        }

        /// <summary>
        /// Two identical grey-to-blue rectangles. One travels across the bar, and the other shows
        /// the part that has run past the right edge, re-entering from the left.
        /// </summary>
        private class SleekProgressPulse : SleekElement
        {
            private const double AnimationDuration = 5D;
            private const double PulseWidth = 75D;

            private readonly Rectangle _pulse;
            private readonly Rectangle _wraparound;

            public SleekProgressPulse()
            {
                var gradient = new LinearGradientBrush(new GradientStopCollection()
            {
                new GradientStop(GreyColour, 0D),
                new GradientStop(BlueColour, 1D)
            });

                _pulse = new Rectangle()
                {
                    Fill = gradient,
                    RenderTransform = new TranslateTransform()
                };

                _wraparound = new Rectangle()
                {
                    Fill = gradient,
                    RenderTransform = new TranslateTransform()
                };

                Children.Add(_pulse);
                Children.Add(_wraparound);
            }

            public void Animate()
            {
                var animation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    BeginTime = TimeSpan.FromSeconds(0),
                    Duration = TimeSpan.FromSeconds(AnimationDuration),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                // Animating a dependency property lets WPF's animation clock drive the position.
                // Each new value reaches OnPropertyChanged, which moves the rectangles.
                BeginAnimation(AnimationProgressProperty, animation);
            }

            protected override Size MeasureOverride(Size availableSize)
            {
                return availableSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                var pulseRectangle = new Rect
                {
                    Location = new Point(0, 0),
                    Size = new Size(PulseWidth, BarHeight)
                };

                _pulse.Arrange(pulseRectangle);
                _wraparound.Arrange(pulseRectangle);

                return finalSize;
            }

            private static readonly DependencyProperty
                AnimationProgressProperty = DependencyProperty.Register("AnimationProgress", typeof(double), typeof(SleekProgressBar));

            /// <summary>
            /// Places the main rectangle at value times the current width. The wraparound rectangle
            /// is placed so its right end sits at the distance the main one overhangs the right
            /// edge. With a width of 300 and a value of 0.9, the main rectangle spans 270–345, the
            /// overhang is 45, and the wraparound sits at -30 and shows 0–45. With no overhang, the
            /// wraparound sits at -75, fully outside the clip.
            /// </summary>
            private void SetAnimationProgress(double value)
            {
                var translate = value * ActualWidth;

                var pulseTransform = (TranslateTransform)_pulse.RenderTransform;
                pulseTransform.X = translate;

                double plus = Math.Max(translate + PulseWidth - ActualWidth, 0D);
                double minus = -PulseWidth + plus;
                var wrapAroundTransform = (TranslateTransform)_wraparound.RenderTransform;
                wrapAroundTransform.X = minus;
            }

            private double AnimationProgress
            {
                get { return (double)GetValue(AnimationProgressProperty); }
                set { SetValue(AnimationProgressProperty, value); }
            }

            protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
            {
                base.OnPropertyChanged(e);
                if (e.Property == AnimationProgressProperty)
                {
                    SetAnimationProgress((double)e.NewValue);
                }
            }
        }

        public SleekProgressBar()
        {
            _progressBackground = new LinearGradientBrush(new GradientStopCollection()
            {
                new GradientStop(BlueColour, 0D),
                new GradientStop(BlueColour, 0D),
                new GradientStop(GreyColour, 0D),
                new GradientStop(GreyColour, 1D)
            });

            _progressBorder = new Border()
            {
                ClipToBounds = true,
                CornerRadius = new CornerRadius(CornerRadius),
                Background = _progressBackground,
            };
            Children.Add(_progressBorder);
        }
        
        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(availableSize.Width, BarHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _progressBorder.Arrange(new Rect(finalSize));
            // Clips to a rounded rectangle matching the Border's corners, so the sliding pulse
            // never shows past the rounded ends.
            _progressBorder.Clip = new RectangleGeometry()
            {
                RadiusX = CornerRadius,
                RadiusY = CornerRadius,
                Rect = new Rect(finalSize),
            };

            return finalSize;
        }
    }
}
