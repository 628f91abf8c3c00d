// Stand-in for Syncfusion's UpDown control (Syncfusion is not served here: paid licence).
// A TextBox that holds a number between MinValue and MaxValue; Up and Down step it.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syncfusion.Windows.Shared
{
    /// <summary>
    /// Derives from TextBox in this stub, so there are no spin buttons and only the Up and Down
    /// keys step the value; Syncfusion's UpDown is a templated control that draws its own buttons.
    /// </summary>
    public class UpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double?), typeof(UpDown),
            new FrameworkPropertyMetadata((double?)0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onValueChanged, coerceValue));

        private double minValue = double.MinValue;
        private double maxValue = double.MaxValue;
        private int numberDecimalDigits;
        private bool typing;

        /// <summary>
        /// Raised whenever Value changes, by typing, stepping or code.
        /// </summary>
        public event PropertyChangedCallback ValueChanged;

        public UpDown()
        {
            showValue();
        }

        /// <summary>
        /// 0 until set; null only when set so.
        /// </summary>
        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// MinValue and MaxValue are plain properties in this stub, so they cannot be bound or
        /// styled, unlike Syncfusion's, which are dependency properties.
        /// </summary>
        public double MinValue
        {
            get { return minValue; }
            set
            {
                minValue = value;
                CoerceValue(ValueProperty);
            }
        }

        public double MaxValue
        {
            get { return maxValue; }
            set
            {
                maxValue = value;
                CoerceValue(ValueProperty);
            }
        }

        public double Step { get; set; } = 1;

        public int NumberDecimalDigits
        {
            get { return numberDecimalDigits; }
            set
            {
                numberDecimalDigits = value;
                showValue();
            }
        }

        private static object coerceValue(DependencyObject d, object baseValue)
        {
            UpDown upDown = (UpDown)d;
            double? value = (double?)baseValue;
            if (value == null)
            {
                return null;
            }
            return Math.Min(Math.Max(value.Value, upDown.minValue), upDown.maxValue);
        }

        private static void onValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDown upDown = (UpDown)d;
            if (!upDown.typing)
            {
                upDown.showValue();
            }
            upDown.ValueChanged?.Invoke(d, e);
        }

        private void showValue()
        {
            typing = true;
            Text = Value == null ? "" : Value.Value.ToString("F" + numberDecimalDigits, CultureInfo.CurrentCulture);
            typing = false;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            double value;
            if (!typing && double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                typing = true;
                Value = value;
                typing = false;
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            showValue();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = (Value ?? 0) + (e.Key == Key.Up ? Step : -Step);
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
