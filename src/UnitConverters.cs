using System;
using System.Globalization;
using System.Windows.Data;

namespace DataTrac
{
    /// <summary>
    /// Shows a Celsius temperature in the program's temperature unit.
    /// </summary>
    public class TemperatureConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return TemperatureDefaults.Format((double)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Shows an inHg atmospheric pressure in the program's pressure unit.
    /// </summary>
    public class AtmosphericPressureConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return AtmosphericPressureDefaults.Format((double)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
