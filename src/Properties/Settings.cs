using System.Configuration;

namespace DataTrac.Properties
{
    /// <summary>
    /// The program's user settings; App.config holds the same defaults.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Folder holding the releases list that the updater reads.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue(@"C:\DataTrac\Releases")]
        public string UpdateCheckPath
        {
            get { return (string)this["UpdateCheckPath"]; }
            set { this["UpdateCheckPath"] = value; }
        }

        /// <summary>
        /// Version of the update the user chose to ignore.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string IgnoreUpdate
        {
            get { return (string)this["IgnoreUpdate"]; }
            set { this["IgnoreUpdate"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("InHg")]
        public AtmosphericPressureUnit AtmosphericPressureUnit
        {
            get { return (AtmosphericPressureUnit)this["AtmosphericPressureUnit"]; }
            set { this["AtmosphericPressureUnit"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Celsius")]
        public TemperatureUnit TemperatureUnit
        {
            get { return (TemperatureUnit)this["TemperatureUnit"]; }
            set { this["TemperatureUnit"] = value; }
        }

        /// <summary>
        /// Standard pressure in kPa.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("101.325")]
        public double STPPressure
        {
            get { return (double)this["STPPressure"]; }
            set { this["STPPressure"] = value; }
        }

        /// <summary>
        /// Standard temperature in degrees Celsius.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("25")]
        public double STPTemperature
        {
            get { return (double)this["STPTemperature"]; }
            set { this["STPTemperature"] = value; }
        }

        /// <summary>
        /// Version of the bundled Connect pump firmware, cp-firmware.srec.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("2.1.0")]
        public string CPFirmwareVersion
        {
            get { return (string)this["CPFirmwareVersion"]; }
            set { this["CPFirmwareVersion"] = value; }
        }

        /// <summary>
        /// Version of the bundled Pocket pump firmware, pp-firmware.srec.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1.5.0")]
        public string PPFirmwareVersion
        {
            get { return (string)this["PPFirmwareVersion"]; }
            set { this["PPFirmwareVersion"] = value; }
        }
    }
}
