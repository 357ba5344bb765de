/*
 * Formats temperatures, given in Celsius, in the unit chosen in the application settings, and
 * supplies the plain unit letter used in export column headers.
 */
using DataTrac;
using System;

namespace DataTrac
{
    public static class TemperatureDefaults
    {
        public static TemperatureUnit DefaultUnit
        {
            get
            {
                return Properties.Settings.Default.TemperatureUnit;
            }
        }

        public static string Format(double temperature, string formatString = "{0}{1}")
        {
            string value;
            string units;

            // Any setting other than Fahrenheit formats as Celsius. Both keep one decimal, so
            // 21.46 in Celsius gives "21.5°C" with the default format.
            if (Properties.Settings.Default.TemperatureUnit == TemperatureUnit.Fahrenheit)
            {
                value = String.Format("{0:0.0}", DataTrac.Temperature.ConvertTo(temperature, TemperatureUnit.Fahrenheit));
                units = "°F";
            }
            else
            {
                value = String.Format("{0:0.0}", temperature);
                units = "°C";
            }


            return String.Format(formatString, value, units);
        }

        /// <summary>
        /// Unlike Format, this has no degree sign, so the letter can sit in a header such as
        /// "Average Temperature (F)".
        /// </summary>
        public static string GetExportUnit()
        {
            if (DefaultUnit == TemperatureUnit.Fahrenheit)
            {
                return "F";
            }
            else
            {
                return "C";
            }
        }
    }
}
