/*
 * Preset for a pump that supports constant pressure. It fixes the flow unit to milliliters and
 * validates flow and pressure against fixed ranges, each only while its operating mode is active.
 */
using System;

namespace DataTrac
{
    class ConnectPumpPreset : PumpPreset
    {
        public ConnectPumpPreset()
        {
        }

        public ConnectPumpPreset(PumpPreset other)
            : base(other)
        {
        }

        public override FlowUnit FlowUnit
        {
            get { return FlowUnit.Milliliters; }
            // The unit cannot change: assigning anything but Milliliters throws ArgumentException,
            // and assigning Milliliters has no effect.
            set { if (value != FlowUnit.Milliliters) throw new ArgumentException(); }
        }

        public override bool IsConstantPressureSupported
        {
            get { return true; }
        }

        public int MaxFlowLength { get { return 4; } }

        private const string INVALID_FLOW = "Flow must be 0.50–5.00 L/min";
        private const string INVALID_PRESSURE = "Pressure must be 1.0–20.0 inH₂O";

        protected override void ValidateFlowRate()
        {
            // A flow of 0 is exempt, as is any value outside flow mode. Otherwise the range is
            // 500–5000 inclusive, in mL/min to match 0.50–5.00 L/min, so 450 adds the error and
            // 500 clears it.
            if (OperatingMode == OperatingMode.Flow && FlowRate != 0)
            {
                if (FlowRate < 500 || FlowRate > 5000)
                {
                    AddError("FlowRate", INVALID_FLOW);
                }
                else
                {
                    RemoveError("FlowRate", INVALID_FLOW);
                }
            }
            else
            {
                RemoveError("FlowRate", INVALID_FLOW);
            }
        }

        protected override void ValidatePressure()
        {
            if (OperatingMode == OperatingMode.Pressure)
            {
                // The range is inclusive 1.0–20.0. The error is cleared in other modes, so it does
                // not persist after a mode change.
                if (Pressure < 1.0 || Pressure > 20.0)
                {
                    AddError("Pressure", INVALID_PRESSURE);
                }
                else
                {
                    RemoveError("Pressure", INVALID_PRESSURE);
                }
            }
            else
            {
                RemoveError("Pressure", INVALID_PRESSURE);
            }
        }
    }
}
