/*
 * Multi-binding converter that shows the event volume as litres with two decimals in flow mode and
 * as an empty string in any other mode.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace DataTrac
{
    public class EventVolumeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            //Check for uninitialized
            if ((values[0] == DependencyProperty.UnsetValue) || (values[1] == DependencyProperty.UnsetValue))
            {
                // Binding.DoNothing leaves the target's current text in place until both the mode
                // and the volume are bound.
                return Binding.DoNothing;
            }

            OperatingMode mode = (OperatingMode)values[0];
            double volume = (double)values[1];

            if (mode == OperatingMode.Flow)
            {
                // For example, a volume of 1.5 shows as "1.50 L". No unit scaling happens here.
                return string.Format("{0:0.00} L", volume);
            }

            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
