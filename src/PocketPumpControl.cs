/*
 * Pocket pump variant of PumpControl: flow is in mL/min with a 5 to 500 range, and both checks
 * read the Min/Max properties and report an error only in the matching operating mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


using PumpCommon;
using DataTracCommon;

namespace DataTrac
{
    class PocketPumpControl : PumpControl
    {
        private const string INVALID_FLOW = "Flow must be 5–500 mL/min";
        private const string INVALID_PRESSURE = "Pressure must be 1.0–20.0 inH₂O";


        protected override void ValidateFlowRate()
        {
            // Example: flow 4 in Flow mode adds the message, and switching to Pressure mode
            // removes it.
            if (OperatingMode == OperatingMode.Flow && (Flow < MinFlow || Flow > MaxFlow))
                AddError("Flow", INVALID_FLOW);
            else
                RemoveError("Flow", INVALID_FLOW);
        }

        protected override void ValidatePressure()
        {
            if (OperatingMode == OperatingMode.Pressure && (Pressure < MinPressure || Pressure > MaxPressure))
                AddError("Pressure", INVALID_PRESSURE);
            else
                RemoveError("Pressure", INVALID_PRESSURE);
        }

        public override FlowUnit FlowUnit => FlowUnit.mlpm;
        public override int MinFlow => 5;
        public override int MaxFlow => 500;
    }
}
