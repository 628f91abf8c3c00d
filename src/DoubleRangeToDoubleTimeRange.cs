using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Supertitle
{
    /// <summary>
    /// A list of times to the texts of DoubleToDoubleTime, for a combo box's ItemsSource.
    /// </summary>
    public class DoubleRangeToDoubleTimeRange : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((double[])value).Select(time => (string)Converters.doubleToDoubleTime.Convert(time, typeof(string), parameter, culture)).ToArray();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
