using System;
using System.Globalization;
using System.Windows.Data;

namespace Supertitle
{
    /// <summary>
    /// Seconds to the text that the transition time lists show, e.g. 1.25 gives "1.25 s", and
    /// back. The text is the same in every culture, so ConvertBack(Convert(t)) gives t.
    /// </summary>
    public class DoubleToDoubleTime : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((double)value).ToString("0.0#", CultureInfo.InvariantCulture) + " s";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return double.Parse(((string)value).Replace(" s", ""), CultureInfo.InvariantCulture);
        }
    }
}
