using System;
using System.Collections.Generic;
using System.Linq;

namespace DataTrac {
	/// <summary>
	/// Provides serialization and deserialization of pump settings data.
	/// </summary>
	public static class Serialize {
		/// <summary>
		/// Maps an internal date format back to a string identifier.
		/// </summary>
		private static SortedList<DateFormat, string> dateFormatMap = new SortedList<DateFormat, string> {
			{DateFormat.MDY, "MM/DD/YYYY"},
			{DateFormat.DMY, "DD/MM/YYYY"},
			{DateFormat.YMD, "YYYY-MM-DD"}
		};

		/// <summary>
		/// Maps an internal time format back to a string identifier.
		/// </summary>
		private static SortedList<TimeFormat, string> timeFormatMap = new SortedList<TimeFormat, string> {
			{TimeFormat.Hour12, "12"},
			{TimeFormat.Hour24, "24"}
		};

		/// <summary>
		/// Maps an internal atmoshperic pressure unit back to a string identifier.
		/// </summary>
		private static SortedList<AtmosphericPressureUnit, string> atmosphericPressureUnitMap = new SortedList<AtmosphericPressureUnit, string> {
			{AtmosphericPressureUnit.InHg, "inHg"},
			{AtmosphericPressureUnit.mmHg, "mmHg"},
			{AtmosphericPressureUnit.mbar, "mbar"}
		};

		/// <summary>
		/// Maps an internal temperature unit back to a string identifier.
		/// </summary>
		private static SortedList<TemperatureUnit, string> temperatureUnitMap = new SortedList<TemperatureUnit, string> {
			{TemperatureUnit.Fahrenheit, "F"},
			{TemperatureUnit.Celsius, "C"}
		};

		/// <summary>
		/// Deserializes date format from a string.
		/// </summary>
		/// <param name="s">String to read.</param>
		/// <param name="defaultDateFormat">Default date format.</param>
		/// <returns>Parsed date format or default date format if unknown.</returns>
		public static DateFormat Read(string s, DateFormat defaultDateFormat) {
			// IndexOfValue is a linear, case-sensitive exact match. A null, unknown or differently
			// cased string falls back to the default.
			int i = dateFormatMap.IndexOfValue(s);
			if(i != -1) {
				// Keys and values share indices in a SortedList, so Keys[i] is the enum paired
				// with the matched string.
				return dateFormatMap.Keys[i];
			} else {
				return defaultDateFormat;
			}
		}

		/// <summary>
		/// Serializes data format to a string.
		/// </summary>
		/// <param name="d">Data format to write.</param>
		/// <returns>String format of specified data format.</returns>
		public static string Write(DateFormat d) {
			// Throws KeyNotFoundException for an enum value missing from the map, such as an
			// unmapped integer cast to the enum.
			return dateFormatMap[d];
		}

		/// <summary>
		/// Deserializes the time format from a string.
		/// </summary>
		/// <param name="s">String to read.</param>
		/// <param name="defaultTimeFormat">Default time format.</param>
		/// <returns>Parsed time format or default time format if unknown.</returns>
		public static TimeFormat Read(string s, TimeFormat defaultTimeFormat) {
			// Only "12" and "24" match exactly. Text such as "24h" falls back to the default.
			int i = timeFormatMap.IndexOfValue(s);
			if(i != -1) {
				return timeFormatMap.Keys[i];
			} else {
				return defaultTimeFormat;
			}
		}

		/// <summary>
		/// Serializes time format to a string.
		/// </summary>
		/// <param name="t">Time format to serialize</param>
		/// <returns>String format of specified time format.</returns>
		public static string Write(TimeFormat t) {
			return timeFormatMap[t];
		}

		/// <summary>
		/// Deserializes atmosphric pressure unit from a string.
		/// </summary>
		/// <param name="s">String to read.</param>
		/// <param name="defaultAtmosphericPressureUnit">Default atmospheric pressure unit.</param>
		/// <returns>Parsed atmosphric pressure unit or default atmospheric pressure unit if unknown.</returns>
		public static AtmosphericPressureUnit Read(string s, AtmosphericPressureUnit defaultAtmosphericPressureUnit) {
			// Matching is case-sensitive, so "INHG" is not recognized and the default is returned.
			int i = atmosphericPressureUnitMap.IndexOfValue(s);
			if(i != -1) {
				return atmosphericPressureUnitMap.Keys[i];
			} else {
				return defaultAtmosphericPressureUnit;
			}
		}

		/// <summary>
		/// Serializes atmosphric pressure unit to a string.
		/// </summary>
		/// <param name="unit">Atmosphric pressure unit to serialize.</param>
		/// <returns>String format of specified atmosphric pressure unit.</returns>
		public static string Write(AtmosphericPressureUnit unit) {
			return atmosphericPressureUnitMap[unit];
		}

		/// <summary>
		/// Deserializes temperature unit  from a string.
		/// </summary>
		/// <param name="s">String to read.</param>
		/// <param name="defaultTemperatureUnit">Default temperature unit.</param>
		/// <returns>Parsed temperature unit or default temperature unit if unknown.</returns>
		public static TemperatureUnit Read(string s, TemperatureUnit defaultTemperatureUnit) {
			int i = temperatureUnitMap.IndexOfValue(s);
			if(i != -1) {
				return temperatureUnitMap.Keys[i];
			} else {
				return defaultTemperatureUnit;
			}
		}

		/// <summary>
		/// Serializes temperature unit to a string.
		/// </summary>
		/// <param name="unit">Temperature unit to serialize.</param>
		/// <returns>String format of specified temperature unit.</returns>
		public static string Write(TemperatureUnit unit) {
			// For every mapped value, Read(Write(x)) returns x.
			return temperatureUnitMap[unit];
		}
	}
}
