/*
 * Converts between one int selection and a bool flag per option, so several radio buttons can
 * share one int property; WPF bindings use Convert/ConvertBack, ReactiveUI bindings use
 * GetAffinityForObjects/TryConvert.
 */
using ReactiveUI;
using Splat;
using System;
using System.Globalization;
using System.Windows.Data;

namespace PelneTor.Discover.Converters
{
    public class RadioBoolToIntConverter : IValueConverter, IBindingTypeConverter, IEnableLogger
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;
            // A non-null value that is not a boxed int throws InvalidCastException here.
            var needValue = (int)value;
            // Example: value 3 with parameter "3" gives true, with "4" false; a non-numeric
            // parameter makes int.Parse throw.
            return (parameter is not null) && (needValue == int.Parse(parameter.ToString()));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? parameter : Binding.DoNothing;

        public int GetAffinityForObjects(Type fromType, Type toType)
        {
            if (fromType == typeof(bool) || fromType == typeof(bool?))
                if (toType == typeof(int))
                    return 4;
            if ((fromType == typeof(int))
                && (toType == typeof(bool) || toType == typeof(bool?)))
                return 4;
            return 0;
        }
		
        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            // Without an int hint nothing converts, and a false bool also fails, leaving result
            // null.
            if (conversionHint is int need)
            {
                if ((toType == typeof(bool?) || toType == typeof(bool)) && from is int value)
                {
                    result = value == need;
                    return true;
                }
                if (toType == typeof(int) && from is bool b && b)
                {
                    result = need;
                    return true;
                }
            }
            result = null;
            return false;
        }
    }
}
