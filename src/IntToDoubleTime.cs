using System;
using System.Globalization;
using System.Windows.Data;

namespace Supertitle
{
    /// <summary>
    /// Whole seconds to the text of DoubleToDoubleTime, e.g. 2 gives "2.0 s", and back.
    /// </summary>
    public class IntToDoubleTime : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Converters.doubleToDoubleTime.Convert((double)(int)value, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (int)(double)Converters.doubleToDoubleTime.ConvertBack(value, targetType, parameter, culture);
        }
    }
}
