/*
 * Checks how pressure and temperature are formatted and exported, the STP volume conversion, and
 * how pump strings are read into enums. Each test sets the shared settings it depends on. Each
 * test also puts them back when disposed.
 */
using System;
using DataTrac;
using Xunit;
using Settings = DataTrac.Properties.Settings;

namespace DataTrac.Tests
{
    /// <summary>
    /// The unit rules that every display and export rests on, in the program's settings.
    /// </summary>
    public class UnitTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so each test's
        /// setting changes are rolled back to these values.
        /// </summary>
        private readonly AtmosphericPressureUnit pressureUnit = Settings.Default.AtmosphericPressureUnit;
        private readonly TemperatureUnit temperatureUnit = Settings.Default.TemperatureUnit;

        public void Dispose()
        {
            Settings.Default.AtmosphericPressureUnit = pressureUnit;
            Settings.Default.TemperatureUnit = temperatureUnit;
        }

        [Theory]
        [InlineData(AtmosphericPressureUnit.InHg, "29.92 inHg")]
        [InlineData(AtmosphericPressureUnit.mmHg, "760 mmHg")]
        [InlineData(AtmosphericPressureUnit.mbar, "1013 mbar")]
        public void AtmosphericPressureIsShownInTheChosenUnit(AtmosphericPressureUnit unit, string expected)
        {
            Settings.Default.AtmosphericPressureUnit = unit;

            // The value is in inHg: 29.92 × 25.4 is 759.97, shown as 760 mmHg, and 29.92 × 33.8639
            // is 1013.2, shown as 1013 mbar.
            Assert.Equal(expected, AtmosphericPressureDefaults.Format(29.92));
        }

        [Theory]
        [InlineData(TemperatureUnit.Fahrenheit, "69.8°F", "F")]
        [InlineData(TemperatureUnit.Celsius, "21.0°C", "C")]
        public void TemperatureIsShownAndExportedInTheChosenUnit(TemperatureUnit unit, string expected, string exportUnit)
        {
            Settings.Default.TemperatureUnit = unit;

            // The value is in Celsius: 21.0 × 9 / 5 + 32 is 69.8, shown to one decimal.
            Assert.Equal(expected, TemperatureDefaults.Format(21.0));
            Assert.Equal(exportUnit, TemperatureDefaults.GetExportUnit());
        }

        [Fact]
        public void STPVolumeScalesByPressureAndTemperatureAgainstTheStandard()
        {
            // 29.92 inHg is 101.32 kPa; 10 L at 20 °C against 25 °C and 101.325 kPa:
            // 10 * 101.32 / 293.15 * 298.15 / 101.325 = 10.17 L.
            double stp = VolumeDefaults.ToSTP(29.92, 20.0, 10.0);

            double expected = 10.0 * (29.92 * 3.38639) / 293.15 * (Settings.Default.STPTemperature + 273.15) / Settings.Default.STPPressure;
            // The first check recomputes from the stored standard, so it holds for any settings.
            // The second holds only for the 25 °C and 101.325 kPa standard.
            Assert.Equal(expected, stp, 6);
            Assert.Equal(10.17, stp, 2);
        }

        [Fact]
        public void PumpStringsAreReadAndUnknownOnesFallBack()
        {
            Assert.Equal(DateFormat.MDY, Serialize.Read("MM/DD/YYYY", DateFormat.YMD));
            Assert.Equal(DateFormat.DMY, Serialize.Read("DD/MM/YYYY", DateFormat.YMD));
            Assert.Equal(DateFormat.YMD, Serialize.Read("YYYY-MM-DD", DateFormat.MDY));
            Assert.Equal(DateFormat.DMY, Serialize.Read("YYYY/MM/DD", DateFormat.InternationalDDMMYYYY));
            Assert.Equal(TimeFormat.Hour12, Serialize.Read("12", TimeFormat.Hour24));
            Assert.Equal(TimeFormat.Hour24, Serialize.Read("24h", TimeFormat.TwentyFourHour));
            Assert.Equal(AtmosphericPressureUnit.mmHg, Serialize.Read("mmHg", AtmosphericPressureUnit.InHg));
            // These strings are not matched, so the given default comes back: "INHG" is not read
            // as InHg, nor "K" as a temperature unit.
            Assert.Equal(AtmosphericPressureUnit.Kilopascals, Serialize.Read("INHG", AtmosphericPressureUnit.Kilopascals));
            Assert.Equal(TemperatureUnit.Fahrenheit, Serialize.Read("F", TemperatureUnit.Celsius));
            Assert.Equal(TemperatureUnit.Celsius, Serialize.Read("K", TemperatureUnit.Celsius));
        }
    }
}
