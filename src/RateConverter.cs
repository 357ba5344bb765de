/*
 * Multi-binding converter that turns an operating mode, a flow or pressure value, a flow unit and
 * an optional alive flag into text. The value and unit are inserted into the format string passed
 * as the binding's ConverterParameter.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace DataTrac
{
    public class RateConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            //Check for uninitialized
            if ((values[0] == DependencyProperty.UnsetValue) || (values[1] == DependencyProperty.UnsetValue))
            {
                // Only the first two inputs are checked for UnsetValue. Until both are bound, the
                // target keeps its current text.
                return Binding.DoNothing;
            }

            OperatingMode mode = (OperatingMode)values[0];
            double flow = (double)values[1];
            FlowUnit unit = (FlowUnit)values[2];
            // The alive flag is optional: with only three inputs, the value is treated as live.
            bool alive = values.Length==4 ? (bool)values[3] : true;

            string rateUnit = string.Empty;
            string rateValue = "n/a";

            if (alive == true)
            {
                // In pressure mode the same input is read as a pressure and shown with one decimal
                // in inH₂O, whatever the flow unit.
                if(mode == OperatingMode.Flow)
                {
                    //L/min display mode
                    if (unit == FlowUnit.LPM)
                    {
                        rateUnit = "L/min";
                        rateValue = (flow).ToString("0.00");
                    }

                    //ccpm display mode
                    else
                    {
                        rateUnit = "mL/min";
                        rateValue = (flow).ToString("0");
                    }
                }
                else
                {
                    rateUnit = "inH₂O";
                    rateValue = flow.ToString("0.0");
                }
            }
            else
            {
                rateUnit = string.Empty;
                rateValue = "n/a";
            }

            // The parameter takes {0} for the value and {1} for the unit. For example, with "{0}
            // {1}", LPM and a flow of 1.5, the result is "1.50 L/min", and a dead reading gives
            // "n/a ".
            return string.Format((string)parameter, rateValue, rateUnit);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
