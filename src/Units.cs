/*
 * Converts values held in inches of mercury or degrees Celsius into the unit chosen for display;
 * each ConvertTo depends only on its two arguments.
 */
namespace DataTrac
{
    /// <summary>
    /// Atmospheric pressure conversions from inches of mercury.
    /// </summary>
    public static class AtmosphericPressure
    {
        public static double ConvertTo(double inHg, AtmosphericPressureUnit unit)
        {
            // Any unit without a case, inHg among them, returns the value unchanged; 29.92 inHg
            // gives about 1013.2 mbar, 101.32 kPa or 760.0 mmHg.
            switch (unit)
            {
                case AtmosphericPressureUnit.mmHg:
                    return inHg * 25.4;
                case AtmosphericPressureUnit.mbar:
                    return inHg * 33.8639;
                case AtmosphericPressureUnit.Kilopascals:
                    return inHg * 3.38639;
                default:
                    return inHg;
            }
        }
    }

    /// <summary>
    /// Temperature conversions from degrees Celsius.
    /// </summary>
    public static class Temperature
    {
        public static double ConvertTo(double celsius, TemperatureUnit unit)
        {
            if (unit == TemperatureUnit.Fahrenheit)
            {
                // For example, 25 °C gives 25 × 9 / 5 + 32 = 77 °F; any other unit returns the
                // Celsius value as it is.
                return celsius * 9.0 / 5.0 + 32.0;
            }

            return celsius;
        }
    }
}
