/*
 * Models one pump sample's history in two forms: a CSV row per record, and a summary block of "#
 * key=value" lines. It also writes a separate quoted CSV export for display. HistoryRecord.Save
 * and Load share one column order that WriteHeaders mirrors, while Export mirrors
 * WriteExportHeaders; in both pairs IsConnectPump changes which columns exist, so it must be set
 * on the record before Load and must match the data. HistorySummary.Save brackets its keys between
 * marker lines chosen by IsConnectPump, and its Load searches for those same markers, so that flag
 * must also be set before loading. Every summary line starts with "#", and record Load skips such
 * lines, so it passes over them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace DataTrac
{
    /// <summary>
    /// Holds one logged history row; Flow, IsStart and IsFault derive their values from the stored
    /// Type and mode flags, and the other properties are plain values filled by Load or by the
    /// caller.
    /// </summary>
    public class HistoryRecord : IHistoryGraphRecord
    {
        public int Index { get; set; }
        /// <summary>
        /// Backing value for Flow; it is stored in every mode but only returned when IsConnectPump
        /// is true, so for other pumps a value set here is hidden by the getter.
        /// </summary>
        private double flow;

        // Helper to calculate elapsed time
        public TimeSpan GetElapsedTime(DateTime StartTime)
        {
            // The result is negative when the record is older than StartTime; a 10:00:30 record
            // against a 10:00:00 start gives 00:00:30.
            return Timestamp - StartTime;
        }
        
        /// <summary>
        /// Connect pumps report the measured flow stored through the setter. For other pumps a
        /// constant-pressure run reports 0, because Rate then holds the pressure set point, and
        /// otherwise the set flow in Rate is returned. IsConnectPump is checked first, so a connect
        /// pump in constant pressure still returns the stored value.
        /// </summary>
        public double Flow
        {
            get
            {
                if (IsConnectPump)
                {
                    return this.flow;
                }
                else if (IsConstantPressure)
                {
                    return 0;
                }

                return Rate;
            }

            set
            {
                flow = value;
            }
        }

        public double InletPressure { get; set; }
        public double InletTemperature { get; set; }

        public double AtmosphericPressure { get; set; }

        public bool IsConnectPump { get; set; }

        /// <summary>
        /// True only for the three start types; ManualResume counts as a Run event in GetEvent but
        /// is not a start here.
        /// </summary>
        public bool IsStart
        {
            get
            {
                switch (this.Type)
                {
                    case HistoryRecordType.ManualStart:
                    case HistoryRecordType.AutomaticStart:
                    case HistoryRecordType.CalibrationStart:

                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Feeds the 0 or 1 fault column written by Export.
        /// </summary>
        public bool IsFault
        {
            get
            {
                return this.GetEvent() == HistoryRecordEvent.Fault;
            }
        }

        public bool IsMotorOn { get; set; }
        public uint SampleId { get; set; }
        public DateTime Timestamp { get; set; }
        public HistoryRecordType Type { get; set; }
        public bool IsConstantPressure { get; set; }
        public bool IsCalibrated { get; set; }
        public bool IsIntermittent { get; set; }
        public double Rate { get; set; }
        public double TotalVolume { get; set; }
        public TimeSpan TotalTime { get; set; }
        public TimeSpan OnTime { get; set; }
        public double InletPressureAverage { get; set; }
        public double InletTemperatureAverage { get; set; }
        public double AtmosphericPressureAverage { get; set; }


        public double AtmosphericTemperature { get; set; }
        public double AtmosphericTemperatureAverage { get; set; }
        public double BatteryVoltage { get; set; }
        public int BatteryPercent { get; set; }
        public int Accelerometer { get; set; }
        public int DAC { get; set; }
        public double CalOffset { get; set; }
        public int TotalFaults { get; set; }

        /// <summary>
        /// Maps each record type onto a coarse event: starts and resume are Run, manual pause is
        /// Pause, stops and the end of a calibration are Stop, the four flow or motor problems are
        /// Fault, and any other type falls through to None.
        /// </summary>
        public HistoryRecordEvent GetEvent()
        {
            switch (this.Type)
            {
                case HistoryRecordType.AutomaticStart:
                case HistoryRecordType.ManualStart:
                case HistoryRecordType.ManualResume:
                case HistoryRecordType.CalibrationStart:

                    return HistoryRecordEvent.Run;

                case HistoryRecordType.ManualPause:

                    return HistoryRecordEvent.Pause;

                case HistoryRecordType.AutomaticStop:
                case HistoryRecordType.ManualStop:
                case HistoryRecordType.CalibrationCancelled:
                case HistoryRecordType.CalibrationAccepted:

                    return HistoryRecordEvent.Stop;

                case HistoryRecordType.SLPMTooHigh:
                case HistoryRecordType.SPLMTooLow:
                case HistoryRecordType.MotorLocked:
                case HistoryRecordType.MotorDriverFault:

                    return HistoryRecordEvent.Fault;
            }

            return HistoryRecordEvent.None;
        }


        /// <summary>
        /// Header line for the Save format, whose columns and order must stay in step with Save and
        /// Load. With IsConnectPump false the line has 24 columns, including Accelerometer Counts
        /// and ending with DAC Output Counts. With it true there are 26 columns: the accelerometer
        /// is dropped, and Calibration Offset, Actual Flow and Total Faults follow DAC.
        /// </summary>
        public void WriteHeaders(StreamWriter writer)
        {
            writer.Write("Record Index,");
            writer.Write("Timestamp,");
            writer.Write("Sample ID,");
            writer.Write("Record Type,");
            writer.Write("Motor On,");
            writer.Write("Constant Pressure,");
            writer.Write("Calibrated,");
            writer.Write("Intermittent,");
            writer.Write("Set Flow or Pressure,");
            writer.Write("Cumulative Volume,");
            writer.Write("Cumulative Duration,");
            writer.Write("Cumulative Motor On Time,");
            writer.Write("Inlet Pressure,");
            writer.Write("Average Inlet Pressure,");
            writer.Write("Inlet Temperature,");
            writer.Write("Average Inlet Temperature,");

            writer.Write("Atmospheric Pressure,");

            writer.Write("Average Atmospheric Pressure,");

            writer.Write("Atmospheric Temperature,");
            writer.Write("Average Atmospheric Temperature,");
            writer.Write("Battery Voltage,");
            writer.Write("Battery Percent,");

            if (this.IsConnectPump == false)
            {
                writer.Write("Accelerometer Counts,");
            }

            // DAC carries no trailing comma, so the connect-pump branch writes its own separator
            // before its extra columns.
            writer.Write("DAC Output Counts");

            if (this.IsConnectPump)
            {
                writer.Write(",");
                writer.Write("Calibration Offset,");
                writer.Write("Actual Flow,");
                writer.Write("Total Faults");
            }

            writer.WriteLine();
        }
        /// <summary>
        /// Header line for Export; its 13 columns, plus Actual Flow for connect pumps, line up one
        /// to one with Export's values, with Elapsed Time holding TotalTime and Run State holding
        /// the record type.
        /// </summary>
        public void WriteExportHeaders(StreamWriter writer, Double CalibrationOffset)
        {
            writer.Write("Timestamp,");
            writer.Write("Elapsed Time,");
            writer.Write("Run State,");

            // Only the header text uses this label; the exported values themselves are not
            // converted.
            string flowUnitLabel = IsConnectPump ? "L/min" : "mL/min";

            // The pressure label wins over any offset. A nonzero offset is appended with an
            // explicit sign and no decimals through the +#;-#;+0 pattern, so offset 5 gives "Set
            // Flow (mL/min) +5" and -2.6 gives "-3".
            if (IsConstantPressure)
            {
                writer.Write("Set Pressure (inH2O),");
            }
            else if (CalibrationOffset != 0)
            {
                writer.Write(String.Format("Set Flow ({0}) {1:+#;-#;+0},", flowUnitLabel, CalibrationOffset));
            }
            else
            {
                writer.Write(String.Format("Set Flow ({0}),", flowUnitLabel));
            }
            writer.Write("Accumulated Volume (L),");
            writer.Write("STP Volume (L),");
            writer.Write("Inlet Pressure (inH2O),");
            // writer.Write with a format fills the {0} placeholder, so the unit text from
            // TemperatureDefaults lands inside the parentheses.
            writer.Write("Temperature ({0}),", TemperatureDefaults.GetExportUnit());

            writer.Write("Atmospheric Pressure ({0}),", AtmosphericPressureDefaults.Format(0, "{1}"));
            
            writer.Write("Battery Voltage (V),");
            writer.Write("Battery Percent,");
            writer.Write("DAC Output Counts,");
            writer.Write("Fault Count");

            if (IsConnectPump)
            {
                writer.Write(",");
                writer.Write("Actual Flow (L/min)");
            }

            writer.WriteLine();
        }

        /// <summary>
        /// Writes one row in the column order of WriteHeaders and Load. The invariant culture keeps
        /// the text the same on any machine. Doubles use G17 so parsing restores the exact value;
        /// timestamps use the sortable s pattern, which drops fractions of a second; TimeSpans use
        /// the constant c pattern such as 1.02:03:04.
        /// </summary>
        public void Save(StreamWriter writer)
        {
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:d},", Index));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:s},", Timestamp));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:d},", SampleId));
            // Enum and bool values are written as their names, such as True or False, which
            // Enum.Parse and Boolean.Parse in Load accept back.
            writer.Write("{0},", Type);
            writer.Write("{0},", IsMotorOn);
            writer.Write("{0},", IsConstantPressure);
            writer.Write("{0},", IsCalibrated);
            writer.Write("{0},", IsIntermittent);
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", Rate));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", TotalVolume));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:c},", TotalTime));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:c},", OnTime));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", InletPressure));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", InletPressureAverage));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", InletTemperature));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", InletTemperatureAverage));

            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", AtmosphericPressure));

            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", AtmosphericPressureAverage));
            
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", AtmosphericTemperature));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", AtmosphericTemperatureAverage));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", BatteryVoltage));
            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:d},", BatteryPercent));

            // The tail written here depends on IsConnectPump, so a reader must use the same flag
            // to consume the right number of columns.
            if (this.IsConnectPump == false)
            {
                writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:d},", Accelerometer));
            }

            writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:d}", DAC));

            if (this.IsConnectPump)
            {
                writer.Write(",");
                writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", CalOffset));
                // Flow is read through its getter, which for connect pumps returns the stored
                // backing value.
                writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:G17},", Flow));
                writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:d}", TotalFaults));
            }

            writer.WriteLine();
        }

        /// <summary>
        /// Writes one display row matching WriteExportHeaders, with every value wrapped in double
        /// quotes and most numbers rounded to two or three decimals. No culture is passed, so
        /// numbers follow the writer's culture rather than the invariant one used by Save.
        /// </summary>
        public void Export(StreamWriter writer)
        {
            writer.Write("\"{0:yyyy-MM-dd HH:mm:ss}\",", Timestamp);
            writer.Write("\"{0:c}\",", TotalTime);
            writer.Write("\"{0}\",", Type);
            writer.Write("\"{0:F2}\",", Rate);
            writer.Write("\"{0:F3}\",", TotalVolume);
            // STP volume comes from this row's atmospheric pressure, inlet temperature and total
            // volume; HistorySummary.STPVolume uses the same helper with the sample's averaged
            // values.
            writer.Write("\"{0:F3}\",", VolumeDefaults.ToSTP(AtmosphericPressure, InletTemperature, TotalVolume));
            writer.Write("\"{0:F2}\",", InletPressure);
            writer.Write("\"{0:F2}\",", TemperatureDefaults.Format(InletTemperature, "{0}"));
            writer.Write("\"{0:F2}\",", AtmosphericPressureDefaults.Format(AtmosphericPressure, "{0}"));
            writer.Write("\"{0:F3}\",", BatteryVoltage);
            writer.Write("\"{0:d}\",", BatteryPercent);
            writer.Write("\"{0:d}\",", DAC);
            // 1 for the four fault types and 0 for every other type.
            writer.Write("\"{0}\"", IsFault ? 1 : 0);

            if (this.IsConnectPump)
            {
                writer.Write(",");
                writer.Write("\"{0:F2}\"", Flow);
            }

            writer.WriteLine();
        }

        /// <summary>
        /// Reads the next line not starting with "#" and parses it in Save's column order,
        /// returning true on success. Any failure is caught and returns false: a short row, a bad
        /// number, or end of stream, where ReadLine gives null and StartsWith throws. Properties
        /// assigned before the failing column keep their new values.
        /// </summary>
        public Boolean Load(StreamReader reader)
        {
            try
            {
                String l;
                do
                {
                    l = reader.ReadLine();

                } while (l.StartsWith("#"));

                // A plain comma split works because Save writes no quotes and none of its
                // formatted values contain commas.
                string[] ss = l.Split(',');

                // n advances after every column, so each field's position depends on the order of
                // the statements below.
                int n = 0;

                Index = Int32.Parse(ss[n++], CultureInfo.InvariantCulture);
                Timestamp = DateTime.Parse(ss[n++], CultureInfo.InvariantCulture);
                SampleId = UInt32.Parse(ss[n++], CultureInfo.InvariantCulture);
                Type = (HistoryRecordType)Enum.Parse(typeof(HistoryRecordType), ss[n++]);
                IsMotorOn = Boolean.Parse(ss[n++]);
                IsConstantPressure = Boolean.Parse(ss[n++]);
                IsCalibrated = Boolean.Parse(ss[n++]);
                IsIntermittent = Boolean.Parse(ss[n++]);
                Rate = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                TotalVolume = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                TotalTime = TimeSpan.Parse(ss[n++], CultureInfo.InvariantCulture);
                OnTime = TimeSpan.Parse(ss[n++], CultureInfo.InvariantCulture);
                InletPressure = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                InletPressureAverage = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                InletTemperature = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                InletTemperatureAverage = Double.Parse(ss[n++], CultureInfo.InvariantCulture);

                AtmosphericPressure = Double.Parse(ss[n++], CultureInfo.InvariantCulture);

                AtmosphericPressureAverage = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                
                AtmosphericTemperature = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                AtmosphericTemperatureAverage = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                BatteryVoltage = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                BatteryPercent = Int32.Parse(ss[n++], CultureInfo.InvariantCulture);

                // IsConnectPump is not stored in the row, so it must be set before Load; with the
                // wrong value the tail columns shift, and parsing either fails or fills the wrong
                // properties.
                if (this.IsConnectPump == false)
                {
                    Accelerometer = Int32.Parse(ss[n++], CultureInfo.InvariantCulture);
                }

                DAC = Int32.Parse(ss[n++], CultureInfo.InvariantCulture);

                if (this.IsConnectPump)
                {
                    CalOffset = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                    // The setter stores the measured flow in the backing field that the
                    // connect-pump getter returns.
                    Flow = Double.Parse(ss[n++], CultureInfo.InvariantCulture);
                    TotalFaults = Int32.Parse(ss[n++], CultureInfo.InvariantCulture);
                }

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Carries one sample's summary; the pump type selects the marker lines and the flow unit, and
    /// calibration samples store a different set of keys than ordinary runs.
    /// </summary>
    public class HistorySummary : HistorySummaryBase
    {
        /// <summary>
        /// Marker lines that open and close a summary block; Save writes the pair for the current
        /// pump type and Load recognises only that pair, so a pocket pump block is not found while
        /// IsConnectPump is true.
        /// </summary>
        private static readonly string pocketPumpStartSummary = "# Begin Pocket Pump Sample Summary";
        private static readonly string pocketPumpEndSummary = "# End Pocket Pump Sample Summary";

        private static readonly string connectPumpStartSummary = "# Begin Connect Pump Sample Summary";
        private static readonly string connectPumpEndSummary = "# End Connect Pump Sample Summary";

        /// <summary>
        /// Member names are the literal key text in the file, so renaming one changes the format
        /// and stops files written before the rename from yielding that value.
        /// </summary>
        private enum SummaryKey
        {
            Pump,
            Sample,
            IsComplete,
            StartTime,
            Duration,
            RunTime,
            Type,
            CalibrationOffset,
            CalibrationCanceled,
            ConstantFlow,
            ConstantPressure,
            DidPause,
            DidFault,
            TotalVolume,
            AverageInletPressure,
            AverageInletTemperature,
            AverageAtmosphericPressure,
            AverageAtmosphericTemperature,
            IsCalibrated,
        }

        /// <summary>
        /// Written under the Type key as the member name and parsed back with Enum.Parse.
        /// </summary>
        private enum SummaryType
        {
            Calibration,
            ConstantFlow,
            ConstantPressure
        }

        public override Boolean HasPressureSensor
        {
            get { return true; }
        }

        public Boolean IsCalibrated { get; set; }

        public bool IsConnectPump { get; set; }

        /// <summary>
        /// Uses the averaged atmospheric pressure and inlet temperature for the whole sample,
        /// unlike the per-row value in HistoryRecord.Export.
        /// </summary>
        public override double STPVolume
        {
            get { return VolumeDefaults.ToSTP(AverageAtmosphericPressure, AverageInletTemperature, TotalVolume); }
        }

        /// <summary>
        /// Calibration samples show their signed offset, so offset 3 gives "Calibration +3" and 0
        /// gives "Calibration +0". Other samples join whichever flags are set: calibrated with a
        /// fault gives "Calibrated, Fault", and none set gives an empty string.
        /// </summary>
        public override String Notes
        {
            get
            {
                if (IsCalibration)
                {
                    return String.Format("Calibration {0:+#;-#;+0}", CalibrationOffset);
                }
                else
                {
                    var notes = new List<String>();

                    if (IsCalibrated)
                    {
                        notes.Add("Calibrated");
                    }

                    if (DidPause)
                    {
                        notes.Add("Pause");
                    }

                    if (DidFault)
                    {
                        notes.Add("Fault");
                    }

                    return String.Join(", ", notes);
                }
            }
        }

        /// <summary>
        /// LPM for connect pumps, SLPM for every other pump.
        /// </summary>
        public override FlowUnit FlowUnit
        {
            get
            {
                if (IsConnectPump)
                {
                    return FlowUnit.LPM;
                }

                return FlowUnit.SLPM;
            }
        } 

        public Boolean CalibrationCanceled { get; set; }

        /// <summary>
        /// Builds a relative path of start year, two-digit month, pump serial number and a file
        /// named after the sample ID, so sample 42 lands in year/month/serial/42.log; Path.Combine
        /// inserts the platform separator.
        /// </summary>
        public String BuildPath()
        {
            return Path.Combine(StartTime.ToString("yyyy"), StartTime.ToString("MM"), PumpSerialNumber, String.Format("{0:d}.log", SampleId));
        }

        /// <summary>
        /// Each key becomes a line such as "# Sample=42", which Load splits at the first equals
        /// sign after dropping the leading hash.
        /// </summary>
        private static void WriteKey(StreamWriter writer, SummaryKey key, String value)
        {
            writer.WriteLine("# {0}={1}", key, value);
        }

        /// <summary>
        /// Writes the begin marker, the common keys, then either the calibration keys or the run
        /// keys, then the four averages and the end marker. Doubles use the r round-trip format so
        /// Load gets the same value back.
        /// </summary>
        public void Save(StreamWriter writer)
        {
            String beginSummary = IsConnectPump ? connectPumpStartSummary : pocketPumpStartSummary;
            String endSummary = IsConnectPump ? connectPumpEndSummary : pocketPumpEndSummary;

            writer.WriteLine(beginSummary);

            WriteKey(writer, SummaryKey.Pump, PumpSerialNumber);
            WriteKey(writer, SummaryKey.Sample, SampleId.ToString("d"));
            WriteKey(writer, SummaryKey.IsComplete, IsComplete.ToString());
            WriteKey(writer, SummaryKey.StartTime, StartTime.ToString("s"));
            WriteKey(writer, SummaryKey.Duration, Duration.ToString("c"));
            WriteKey(writer, SummaryKey.RunTime, RunTime.ToString("c"));

            // A calibration stores its set flow under ConstantFlow and writes no DidPause,
            // DidFault, TotalVolume or IsCalibrated keys; Load clears the pause and fault flags
            // for this case instead.
            if (IsCalibration)
            {
                WriteKey(writer, SummaryKey.Type, SummaryType.Calibration.ToString());
                WriteKey(writer, SummaryKey.CalibrationCanceled, CalibrationCanceled.ToString());
                WriteKey(writer, SummaryKey.CalibrationOffset, CalibrationOffset.ToString("r"));
                WriteKey(writer, SummaryKey.ConstantFlow, Rate.ToString("r"));
            }
            else
            {
                // Any mode other than ConstantFlow is recorded as ConstantPressure, with Rate
                // under the matching key.
                if (OperatingMode == OperatingMode.ConstantFlow)
                {
                    WriteKey(writer, SummaryKey.Type, SummaryType.ConstantFlow.ToString());
                    WriteKey(writer, SummaryKey.ConstantFlow, Rate.ToString("r"));
                }
                else
                {
                    WriteKey(writer, SummaryKey.Type, SummaryType.ConstantPressure.ToString());
                    WriteKey(writer, SummaryKey.ConstantPressure, Rate.ToString("r"));
                }

                WriteKey(writer, SummaryKey.DidPause, DidPause.ToString());
                WriteKey(writer, SummaryKey.DidFault, DidFault.ToString());
                WriteKey(writer, SummaryKey.TotalVolume, TotalVolume.ToString("r"));
                WriteKey(writer, SummaryKey.IsCalibrated, IsCalibrated.ToString());
            }

            WriteKey(writer, SummaryKey.AverageInletPressure, AverageInletPressure.ToString("r"));
            WriteKey(writer, SummaryKey.AverageInletTemperature, AverageInletTemperature.ToString("r"));
            WriteKey(writer, SummaryKey.AverageAtmosphericPressure, AverageAtmosphericPressure.ToString("r"));
            WriteKey(writer, SummaryKey.AverageAtmosphericTemperature, AverageAtmosphericTemperature.ToString("r"));

            writer.WriteLine(endSummary);

        }

        /// <summary>
        /// Fills this summary from the first block between the markers for the current
        /// IsConnectPump value, returning true on success. A required key that is absent or
        /// unparsable throws, the catch returns false, and properties set before the failure keep
        /// their new values.
        /// </summary>
        public Boolean Load(StreamReader reader)
        {
            String beginSummary = IsConnectPump ? connectPumpStartSummary : pocketPumpStartSummary;
            String endSummary = IsConnectPump ? connectPumpEndSummary : pocketPumpEndSummary;

            var h = new SortedDictionary<String, String>();

            try
            {
                String l;

                // If the begin marker never appears, l ends as null, the next ReadLine yields null
                // too, and the dictionary stays empty. The first required lookup then throws, so
                // Load returns false.
                do
                {
                    l = reader.ReadLine();

                } while ((l != null) && (l != beginSummary));

                l = reader.ReadLine();

                while ((l != null) && (l != endSummary))
                {
                    // The trimmed text before the first equals sign is the key, and the rest is
                    // kept as written, so "# Sample=42" stores key Sample with value 42. Lines
                    // without a hash or an equals sign are ignored, and a repeated key keeps its
                    // last value.
                    if (l.StartsWith("#"))
                    {
                        l = l.Substring(1);

                        var eq = l.IndexOf('=');

                        if (eq >= 0)
                        {
                            h[l.Substring(0, eq).Trim()] = l.Substring(eq + 1);
                        }
                    }

                    l = reader.ReadLine();
                }

                // The indexer throws KeyNotFoundException for an absent key; keys wrapped in their
                // own try blocks below are optional, and every other key makes Load fail.
                PumpSerialNumber = h[SummaryKey.Pump.ToString()];
                SampleId = UInt32.Parse(h[SummaryKey.Sample.ToString()]);
                IsComplete = Boolean.Parse(h[SummaryKey.IsComplete.ToString()]);
                StartTime = DateTime.Parse(h[SummaryKey.StartTime.ToString()]);
                Duration = TimeSpan.Parse(h[SummaryKey.Duration.ToString()]);

                // An absent RunTime key gives a run time of zero instead of failing the load.
                try
                {
                    RunTime = TimeSpan.Parse(h[SummaryKey.RunTime.ToString()]);
                }
                catch (KeyNotFoundException)
                {
                    RunTime = TimeSpan.FromSeconds(0);
                }

                var type = (SummaryType)Enum.Parse(typeof(SummaryType), h[SummaryKey.Type.ToString()]);

                if (type == SummaryType.Calibration)
                {
                    IsCalibration = true;
                    CalibrationOffset = Double.Parse(h[SummaryKey.CalibrationOffset.ToString()]);

                    try
                    {
                        CalibrationCanceled = Boolean.Parse(h[SummaryKey.CalibrationCanceled.ToString()]);
                    }
                    catch (KeyNotFoundException)
                    {
                        CalibrationCanceled = false;
                    }

                    OperatingMode = OperatingMode.ConstantFlow;
                    
                    // An absent ConstantFlow key in a calibration leaves Rate at whatever value it
                    // already held.
                    try
                    {
                        Rate = Double.Parse(h[SummaryKey.ConstantFlow.ToString()]);
                    }
                    catch (KeyNotFoundException)
                    {
                    }

                    // Calibration blocks carry no pause or fault keys, so both flags are cleared
                    // here.
                    DidPause = false;
                    DidFault = false;
                }
                else
                {
                    IsCalibration = false;
                    // Non-calibration samples always get a zero offset, whatever the instance held
                    // before.
                    CalibrationOffset = 0;

                    if (type == SummaryType.ConstantFlow)
                    {
                        OperatingMode = OperatingMode.ConstantFlow;
                        Rate = Double.Parse(h[SummaryKey.ConstantFlow.ToString()]);
                    }
                    else
                    {
                        OperatingMode = OperatingMode.ConstantPressure;
                        Rate = Double.Parse(h[SummaryKey.ConstantPressure.ToString()]);
                    }

                    DidPause = Boolean.Parse(h[SummaryKey.DidPause.ToString()]);
                    DidFault = Boolean.Parse(h[SummaryKey.DidFault.ToString()]);
                    TotalVolume = Double.Parse(h[SummaryKey.TotalVolume.ToString()]);

                    // IsCalibrated is optional; when absent it keeps its current value, which on a
                    // new instance is false.
                    try
                    {
                        IsCalibrated = Boolean.Parse(h[SummaryKey.IsCalibrated.ToString()]);
                    }
                    catch (KeyNotFoundException)
                    {
                    }
                }

                // Both calibration and run summaries require all four averages.
                AverageInletPressure = Double.Parse(h[SummaryKey.AverageInletPressure.ToString()]);
                AverageInletTemperature = Double.Parse(h[SummaryKey.AverageInletTemperature.ToString()]);
                AverageAtmosphericPressure = Double.Parse(h[SummaryKey.AverageAtmosphericPressure.ToString()]);
                AverageAtmosphericTemperature = Double.Parse(h[SummaryKey.AverageAtmosphericTemperature.ToString()]);

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
