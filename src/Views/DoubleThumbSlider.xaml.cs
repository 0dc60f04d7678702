/*
 * Lets the user pick a sub-range between Minimum and Maximum with two thumbs whose positions
 * follow LowerValue and UpperValue. Coercion clamps both values into the bounds and keeps
 * LowerValue from passing UpperValue; changing either bound re-coerces both values, and changing
 * one value re-coerces the other. Every bound change, value change, resize or load ends in
 * UpdateVisuals, which turns the values into pixel offsets across ActualWidth and moves
 * SelectedRange and both thumbs. The two values bind two-way by default.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    public partial class DoubleThumbSlider : UserControl
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(DoubleThumbSlider),
                new PropertyMetadata(0.0, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(DoubleThumbSlider),
                new PropertyMetadata(100.0, OnRangeChanged));

        public static readonly DependencyProperty UpperValueProperty =
            DependencyProperty.Register("UpperValue", typeof(double), typeof(DoubleThumbSlider),
                new FrameworkPropertyMetadata(75.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged, CoerceUpperValue));

        public static readonly DependencyProperty LowerValueProperty =
            DependencyProperty.Register("LowerValue", typeof(double), typeof(DoubleThumbSlider),
                new FrameworkPropertyMetadata(25.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged, CoerceLowerValue));

        /// <summary>
        /// Clamps into the bounds first, then raises the value to LowerValue; with Minimum 0,
        /// Maximum 100 and LowerValue 30, a request of 120 becomes 100 and 20 becomes 30.
        /// </summary>
        private static object CoerceUpperValue(DependencyObject d, object baseValue)
        {
            var control = (DoubleThumbSlider)d;
            var value = (double)baseValue;

            value = Math.Max(control.Minimum, Math.Min(control.Maximum, value));

            if (value < control.LowerValue)
                value = control.LowerValue;

            return value;
        }

        /// <summary>
        /// Mirror of CoerceUpperValue: clamp, then cap at UpperValue; with Minimum 0, Maximum 100
        /// and UpperValue 70, a request of 90 becomes 70 and -5 becomes 0.
        /// </summary>
        private static object CoerceLowerValue(DependencyObject d, object baseValue)
        {
            var control = (DoubleThumbSlider)d;
            var value = (double)baseValue;

            value = Math.Max(control.Minimum, Math.Min(control.Maximum, value));

            if (value > control.UpperValue)
                value = control.UpperValue;

            return value;
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double LowerValue
        {
            get { return (double)GetValue(LowerValueProperty); }
            set { SetValue(LowerValueProperty, value); }
        }

        public double UpperValue
        {
            get { return (double)GetValue(UpperValueProperty); }
            set { SetValue(UpperValueProperty, value); }
        }

        public DoubleThumbSlider()
        {
            InitializeComponent();
            SizeChanged += OnSizeChanged;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Re-applies both coercions against the bounds in effect at load time and draws once the
        /// control is in place.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            CoerceValue(LowerValueProperty);
            CoerceValue(UpperValueProperty);
            UpdateVisuals();
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DoubleThumbSlider control)
            {
                control.CoerceValue(UpperValueProperty);
                control.CoerceValue(LowerValueProperty);
                control.UpdateVisuals();
            }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DoubleThumbSlider control)
            {

                // WPF re-coercion starts from the other property's requested base value, so a
                // thumb held back by its neighbour can move toward its requested value once the
                // neighbour moves away.
                if (e.Property == UpperValueProperty)
                {
                    control.CoerceValue(LowerValueProperty);

                }

                else if (e.Property == LowerValueProperty)
                {
                    control.CoerceValue(UpperValueProperty);
                }

                control.UpdateVisuals();
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateVisuals();
        }

        private void UpdateVisuals()
        {
            // Before the first layout ActualWidth is 0, so nothing is drawn until OnSizeChanged
            // calls again.
            if (ActualWidth == 0) return;

            double range = Maximum - Minimum;
            // An empty or inverted range would divide by zero or flip the positions, so the
            // previous visuals are left in place.
            if (range <= 0) return;

            // Example: Minimum 0, Maximum 100, width 200, LowerValue 25 and UpperValue 75 give
            // lowerPos 50, upperPos 150 and a selection 100 pixels wide.
            double lowerPos = (LowerValue - Minimum) / range * ActualWidth;
            double upperPos = (UpperValue - Minimum) / range * ActualWidth;
            double selectedWidth = upperPos - lowerPos;

            // 更新选中范围
            SelectedRange.Width = selectedWidth;
            SelectedRange.Margin = new Thickness(lowerPos, 0, 0, 0);

            // 更新滑块位置
            LeftThumb.Margin = new Thickness(lowerPos, 0, 0, 0);
            RightThumb.Margin = new Thickness(upperPos - 1, 0, 0, 0);
        }
    }
}
