using System;
using System.Globalization;
using System.Windows.Data;

namespace DataTrac
{
    /// <summary>
    /// Binds an enum value to radio buttons: each button names its value as the converter
    /// parameter and is checked while the value equals it; checking it sets that value.
    /// </summary>
    public class EnumConverter<T> : IValueConverter where T : struct
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.Equals(Enum.Parse(typeof(T), (string)parameter));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((bool)value)
            {
                return Enum.Parse(typeof(T), (string)parameter);
            }

            return Binding.DoNothing;
        }
    }
}
