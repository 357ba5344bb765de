/*
 * Corrects a measured volume to standard conditions with the combined gas law,
 * V·(P/T)·(Tstd/Pstd), using the standard pressure in kPa and temperature in °C from settings.
 */
namespace DataTrac
{
    public static class VolumeDefaults
    {

        public static double ToSTP(double pressure, double temperature, double volume)
        {
            // Dividing mbar by 10 gives kPa, the unit of the settings value; temperatures become
            // kelvin by adding 273.15.
            double pressureKPa = AtmosphericPressure.ConvertTo(pressure, AtmosphericPressureUnit.mbar) / 10.0;
            double stdPressureKPa = Properties.Settings.Default.STPPressure;
            double temp = temperature + 273.15;
            double stdTemp = Properties.Settings.Default.STPTemperature + 273.15;

            return ((pressureKPa * volume) / temp) * (stdTemp / stdPressureKPa);
        }
    }
}
