/*
 * Multi-binding converter that shows "n/a" while the first bound flag is true and otherwise the
 * accumulated volume as litres with two decimals.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace DataTrac
{
    public class TotalAccumulatedVolumeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Both inputs are cast directly, with no UnsetValue check, so the first must be a bool
            // and the second a double.
            bool alive = (bool)values[0];
            double volume = (double)values[1];

            if (alive)
            {
                return ("n/a");
            }
            else
            {
                return string.Format("{0:0.00} L", volume);
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
