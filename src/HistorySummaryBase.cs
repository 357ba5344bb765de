using System;
using System.Collections.Generic;

namespace DataTrac
{
    /// <summary>
    /// What the history views show of one sample. Pressures: inlet in inH2O, atmospheric in inHg;
    /// temperatures in Celsius; volumes in litres.
    /// </summary>
    public abstract class HistorySummaryBase
    {
        public string PumpSerialNumber { get; set; }

        public uint SampleId { get; set; }

        public bool IsComplete { get; set; }

        public DateTime StartTime { get; set; }

        public TimeSpan Duration { get; set; }

        public TimeSpan RunTime { get; set; }

        public bool IsCalibration { get; set; }

        public double CalibrationOffset { get; set; }

        public OperatingMode OperatingMode { get; set; }

        public double Rate { get; set; }

        public bool DidPause { get; set; }

        public bool DidFault { get; set; }

        public double TotalVolume { get; set; }

        public double AverageInletPressure { get; set; }

        public double AverageInletTemperature { get; set; }

        public double AverageAtmosphericPressure { get; set; }

        public double AverageAtmosphericTemperature { get; set; }

        public abstract bool HasPressureSensor { get; }

        public abstract double STPVolume { get; }

        public abstract string Notes { get; }

        public abstract FlowUnit FlowUnit { get; }
    }

    /// <summary>
    /// A stretch of a sample in one state (running, paused or faulted), built from its records.
    /// </summary>
    public class HistoryEvent
    {
        public DateTime StartTime { get; set; }

        public TimeSpan Duration { get; set; }

        public EventStatus Status { get; set; }

        public double Rate { get; set; }

        public OperatingMode OperatingMode { get; set; }

        public FlowUnit FlowUnit { get; set; }

        public double InletPressure { get; set; }

        public double Temperature { get; set; }

        public double AtmosphericPressure { get; set; }

        public double AccumulatedVolume { get; set; }
    }

    /// <summary>
    /// A sample as the history graph draws it.
    /// </summary>
    public interface IHistoryGraphSample
    {
        HistorySummaryBase GetSummary();

        IEnumerable<HistoryEvent> GetEvents();

        IEnumerable<IHistoryGraphRecord> GetRecords();
    }

    /// <summary>
    /// The values of one record that the history graph plots over time.
    /// </summary>
    public interface IHistoryGraphRecord
    {
        DateTime Timestamp { get; }

        double Flow { get; }

        double InletPressure { get; }
    }
}
