/*
 * Holds one preset's settings as bindable properties: every setter stores its field and calls
 * OnPropertyChanged with the property's name. Changing FlowRate, Pressure or OperatingMode also
 * runs the abstract validators, which each subclass supplies along with its flow unit and whether
 * constant pressure is offered. The copy constructor lets a subclass duplicate a preset, edit
 * flags included.
 */
using System;

namespace DataTrac
{
    /// <summary>
    /// One of a pump's four presets, editable in the Presets tab. Durations are in seconds; the
    /// pump keeps them in whole minutes.
    /// </summary>
    public abstract class PumpPreset : ValidatingModel
    {
        private int index;
        private OperatingMode operatingMode;
        private bool intermittent;
        private int flowRate;
        private double pressure;
        private int totalDuration;
        private int cycleOnDuration;
        private int cycleOffDuration;
        private bool automaticStart;
        private DateTime startTime;
        private bool isEdited;
        private bool tryAgain;

        protected PumpPreset()
        {
        }

        /// <summary>
        /// Values are copied through the setters, so each raises its change and the validators run;
        /// OperatingMode is set before FlowRate and Pressure, so their final checks see the copied
        /// mode.
        /// </summary>
        protected PumpPreset(PumpPreset other)
        {
            Index = other.Index;
            OperatingMode = other.OperatingMode;
            Intermittent = other.Intermittent;
            FlowRate = other.FlowRate;
            Pressure = other.Pressure;
            TotalDuration = other.TotalDuration;
            CycleOnDuration = other.CycleOnDuration;
            CycleOffDuration = other.CycleOffDuration;
            AutomaticStart = other.AutomaticStart;
            StartTime = other.StartTime;
            IsEdited = other.IsEdited;
            TryAgain = other.TryAgain;
        }

        public int Index
        {
            get { return index; }
            set { index = value; OnPropertyChanged("Index"); }
        }

        /// <summary>
        /// A mode change checks both values again, so a stale error of the other mode is cleared.
        /// </summary>
        public OperatingMode OperatingMode
        {
            get
            {
                return operatingMode;
            }
            set
            {
                // The new mode is stored before both validators run, so they work against it
                // rather than the old one.
                operatingMode = value;
                OnPropertyChanged("OperatingMode");
                ValidateFlowRate();
                ValidatePressure();
            }
        }

        public bool Intermittent
        {
            get { return intermittent; }
            set { intermittent = value; OnPropertyChanged("Intermittent"); }
        }

        public int FlowRate
        {
            get
            {
                return flowRate;
            }
            set
            {
                // Stored first so ValidateFlowRate sees the new rate.
                flowRate = value;
                OnPropertyChanged("FlowRate");
                ValidateFlowRate();
            }
        }

        public double Pressure
        {
            get
            {
                return pressure;
            }
            set
            {
                // Stored first so ValidatePressure sees the new value.
                pressure = value;
                OnPropertyChanged("Pressure");
                ValidatePressure();
            }
        }

        public int TotalDuration
        {
            get { return totalDuration; }
            set { totalDuration = value; OnPropertyChanged("TotalDuration"); }
        }

        public int CycleOnDuration
        {
            get { return cycleOnDuration; }
            set { cycleOnDuration = value; OnPropertyChanged("CycleOnDuration"); }
        }

        public int CycleOffDuration
        {
            get { return cycleOffDuration; }
            set { cycleOffDuration = value; OnPropertyChanged("CycleOffDuration"); }
        }

        public bool AutomaticStart
        {
            get { return automaticStart; }
            set { automaticStart = value; OnPropertyChanged("AutomaticStart"); }
        }

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; OnPropertyChanged("StartTime"); }
        }

        public bool IsEdited
        {
            get { return isEdited; }
            set { isEdited = value; OnPropertyChanged("IsEdited"); }
        }

        public bool TryAgain
        {
            get { return tryAgain; }
            set { tryAgain = value; OnPropertyChanged("TryAgain"); }
        }

        /// <summary>
        /// Declared per subclass, like the two validators below, so each pump type keeps its own
        /// unit and constant-pressure support.
        /// </summary>
        public abstract FlowUnit FlowUnit { get; set; }

        public abstract bool IsConstantPressureSupported { get; }

        /// <summary>
        /// Runs after each change to FlowRate or OperatingMode, including during the copy
        /// constructor, before any subclass constructor body has run.
        /// </summary>
        protected abstract void ValidateFlowRate();

        /// <summary>
        /// Runs after each change to Pressure or OperatingMode, likewise also from the copy
        /// constructor.
        /// </summary>
        protected abstract void ValidatePressure();
    }
}
