/*
 * Formats a pressure for display in the unit chosen in the application settings. The value is
 * converted from its stored unit, which the default branch shows unchanged as inHg.
 */
using DataTrac;
using System;

namespace DataTrac
{
    public static class AtmosphericPressureDefaults
    {
        public static AtmosphericPressureUnit DefaultUnit
        {
            get
            {
                return Properties.Settings.Default.AtmosphericPressureUnit;
            }
        }

        public static string Format(double pressure, string formatString = "{0} {1}")
        {
            string value;
            string units;

            switch (DefaultUnit)
            {
                case AtmosphericPressureUnit.mmHg:
                    value = String.Format("{0:0}", AtmosphericPressure.ConvertTo(pressure, AtmosphericPressureUnit.mmHg));
                    units = "mmHg";
                    break;
                case AtmosphericPressureUnit.mbar:
                    value = String.Format("{0:0}", AtmosphericPressure.ConvertTo(pressure, AtmosphericPressureUnit.mbar));
                    units = "mbar";
                    break;
                // Any unit other than mmHg or mbar lands here: the value is not converted and
                // keeps two decimals, so 29.921 with "{0} {1}" gives "29.92 inHg". The mmHg and
                // mbar branches round to whole numbers.
                default:
                    value = String.Format("{0:0.00}", pressure);
                    units = "inHg";
                    break;
            }

            return String.Format(formatString, value, units);
        }
    }
}
