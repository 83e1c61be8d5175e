/*
 * Scales a bound double by ScaleFactor (0.5 unless set) for one-way bindings.
 */
using System;
using System.Windows.Data;

namespace PelneTor.Discover.Converters
{
    public class ScaleConverter : IValueConverter
    {
        public double ScaleFactor { set; get; } = 0.5;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value gives null through lifted multiplication; a non-double value throws
            // InvalidCastException.
            var doubleValue = (double?)value;
            return doubleValue * ScaleFactor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
