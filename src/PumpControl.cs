/*
 * View model for a pump's run state, flow, pressure and operating mode, with validation errors
 * reported to WPF through INotifyDataErrorInfo. Each setter stores the value, raises
 * PropertyChanged, then re-runs the matching check, so invalid values are kept and only flagged;
 * changing the mode re-runs both checks. Checks call AddError or RemoveError with a fixed message,
 * and ValidatingModel keeps those messages per property name and raises ErrorsChanged only when a
 * list changes. Subclasses supply the flow unit and range and may override either check.
 */
using PumpCommon;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DataTrac
{
    public abstract class PumpControl : ValidatingModel
    {
        RunState runState;
        int flow;
        double pressure;
        OperatingMode operatingMode;

        /// <summary>
        /// The message text is what AddError and RemoveError match on, so a check must pass the
        /// same string to both.
        /// </summary>
        private const string INVALID_FLOW = "Flow must be 5–500 mL/min";
        private const string INVALID_PRESSURE = "Pressure must be 1.0–20.0 inH₂O";

        public RunState RunState
        {
            get 
            {
                return runState;
            }
            set
            {
                runState = value;
                OnPropertyChanged("RunState");
            }
        }

        public int Flow
        {
            get 
            {
                return flow;
            }
            set
            {
                flow = value;
                OnPropertyChanged("Flow");
                ValidateFlowRate();
            }
        }
      
        public abstract FlowUnit FlowUnit { get; }

        public abstract int MinFlow { get; }

        public abstract int MaxFlow { get; }

        /// <summary>
        /// Fixed pressure range shared by every subclass; 1.0 and 20.0 themselves pass the check.
        /// </summary>
        public double MinPressure
        {
            get { return 1.0; }
        }

        public double MaxPressure
        {
            get { return 20.0; }
        }

        public double Pressure
        {
            get 
            {
                return pressure;
            }
            set
            {
                pressure = value;
                OnPropertyChanged("Pressure");
                ValidatePressure();
            }
        }
        
        public OperatingMode OperatingMode
        {
            get 
            {
                return operatingMode;
            }
            set
            {
                // Re-validates both fields: flow 0 flagged in Flow mode is cleared on switching to
                // Pressure, while a pressure of 25 becomes flagged.
                operatingMode = value;
                OnPropertyChanged("OperatingMode");
                ValidateFlowRate();
                ValidatePressure();
            }
        }

        protected virtual void ValidateFlowRate()
        {
            // Base flow limits are inclusive: in Flow mode 5 and 500 pass, while 4 and 501 add the
            // message.
            if (OperatingMode == OperatingMode.Flow && (flow < 5 || flow > 500))
                AddError("Flow", INVALID_FLOW);
            else
                RemoveError("Flow", INVALID_FLOW);
        }

        protected virtual void ValidatePressure()
        {
            if (OperatingMode == OperatingMode.Pressure && (pressure < MinPressure || pressure > MaxPressure))
                AddError("Pressure", INVALID_PRESSURE);
            else
                RemoveError("Pressure", INVALID_PRESSURE);
        }
    }

    /// <summary>
    /// Notify-and-validate plumbing shared by PumpControl and PumpPreset.
    /// </summary>
    public abstract class ValidatingModel : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate first means a subscriber removed between the null test and the
            // call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// A property's key exists only while its list holds a message, so HasErrors only has to
        /// count keys.
        /// </summary>
        private Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        public void AddError (string propertyName, string error)
        {
            if (!errors.ContainsKey(propertyName))
            {
                errors[propertyName] = new List<string>();
            }
            // Adding a message that is already present changes nothing and raises no event.
            if (!errors[propertyName].Contains(error))
            {
                errors[propertyName].Add(error);
                RaiseErrorsChanged(propertyName);
            }
        }

        public void RemoveError(string propertyName, string error)
        {
            // Removing a message that is not present does nothing, so checks can call this on
            // every pass.
            if (errors.ContainsKey(propertyName) && errors[propertyName].Contains(error))
            {
                errors[propertyName].Remove(error);
                if (errors[propertyName].Count == 0)
                    errors.Remove(propertyName);
                RaiseErrorsChanged(propertyName);
            }
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public void RaiseErrorsChanged (string propertyName)
        {
            if (ErrorsChanged != null)
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns null for entity-level requests (null or empty name) and for properties with no
        /// errors.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName) || !errors.ContainsKey(propertyName))
                return null;

            return errors[propertyName];
        }

        public bool HasErrors
        {
            get { return errors.Count > 0; }
        }
    }
}
