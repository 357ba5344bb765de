/*
 * Limits for a pump control whose flows are in milliliters per minute, accepted from 500 to 5000.
 * Pressure is checked against the base class's bounds only in pressure mode.
 */
namespace DataTrac
{
    class ConnectPumpControl : PumpControl
    {
        public override FlowUnit FlowUnit { get { return FlowUnit.Milliliters; } }
        public override int MinFlow { get { return 500; } }
        public override int MaxFlow { get { return 5000; } }

        private const string INVALID_FLOW = "Flow must be 0.5–5.0 L/min";
        private const string INVALID_PRESSURE = "Pressure must be 1.0–20.0 inH₂O";

        protected override void ValidateFlowRate()
        {
            // Inclusive bounds in mL/min: 500 and 5000 pass, while 499 adds the Flow error. A
            // passing value clears that error again.
            if (Flow < MinFlow || Flow > MaxFlow)
            {
                AddError("Flow", INVALID_FLOW);
            }
            else
            {
                RemoveError("Flow", INVALID_FLOW);
            }
        }

        protected override void ValidatePressure()
        {
            if (OperatingMode == OperatingMode.Pressure)
            {
                if ((Pressure < MinPressure) || (Pressure > MaxPressure))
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
                // Outside pressure mode the error is cleared, so a pressure error does not remain
                // after switching to another mode.
                RemoveError("Pressure", INVALID_PRESSURE);
            }
        }
    }
}
