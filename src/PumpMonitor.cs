using System;

namespace DataTrac
{
    /// <summary>
    /// One reading of a running pump, parsed from its "mon" reply. Pressures are in inH2O (inlet)
    /// and inHg (atmospheric), temperatures in Celsius.
    /// </summary>
    public class PumpMonitor
    {
        public OperatingMode OperatingMode { get; set; }

        public FlowUnit FlowUnit { get; set; }

        public TimeSpan Duration { get; set; }

        public TimeSpan RunTime { get; set; }

        public int Flow { get; set; }

        public int BatteryPercent { get; set; }

        public double CurrentInletPressure { get; set; }

        public double CurrentTemperature { get; set; }

        public double CurrentAtmosphericPressure { get; set; }

        public double AverageInletPressure { get; set; }

        public double AverageTemperature { get; set; }

        public double AverageAtmosphericPressure { get; set; }

        /// <summary>
        /// Millilitres.
        /// </summary>
        public double AccumulatedVolume { get; set; }
    }
}
