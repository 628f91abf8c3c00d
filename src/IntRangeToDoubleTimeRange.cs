using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Supertitle
{
    /// <summary>
    /// A list of times to the texts of IntToDoubleTime, for a combo box's ItemsSource.
    /// </summary>
    public class IntRangeToDoubleTimeRange : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((int[])value).Select(time => (string)Converters.intToDoubleTime.Convert(time, typeof(string), parameter, culture)).ToArray();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
