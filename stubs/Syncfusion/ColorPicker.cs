// Stand-in for Syncfusion's ColorPicker (Syncfusion is not served here: paid licence).
// A field that holds the colour as #RRGGBB; typing a valid colour (or a colour name) sets Color.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syncfusion.Windows.Shared
{
    /// <summary>
    /// Here a plain text box for typed colours or colour names; Syncfusion's ColorPicker instead
    /// offers a drop-down colour editor.
    /// </summary>
    public class ColorPicker : TextBox
    {
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(ColorPicker),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ColorPicker)d).showColor()));

        private bool typing;

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public ColorPicker()
        {
            showColor();
        }

        private void showColor()
        {
            BorderBrush = new SolidColorBrush(Color);
            BorderThickness = new Thickness(1, 1, 1, 4);
            if (!typing)
            {
                Text = string.Format("#{0:X2}{1:X2}{2:X2}", Color.R, Color.G, Color.B);
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            try
            {
                typing = true;
                Color = (Color)ColorConverter.ConvertFromString(Text.Trim());
            }
            catch (Exception)
            {
            }
            finally
            {
                typing = false;
            }
        }
    }
}
