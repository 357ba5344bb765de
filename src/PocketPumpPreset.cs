using System;
using System.Linq;

namespace DataTrac {
	/// <summary>
	/// Provides settings specific to a Pocket Pump preset.
	/// </summary>
	public class PocketPumpPreset: PumpPreset {
		/// <summary>
		/// Error for invalid flow rates.
		/// </summary>
		private const string INVALID_FLOW = "Flow must be 5–500 mL/min";

		/// <summary>
		/// Error for invalid pressure flow rates.
		/// </summary>
		private const string INVALID_PRESSURE = "Pressure must be 1.0–20.0 inH₂O";

		/// <summary>
		/// Initializes a new instance of the <see cref="DataTrac.PocketPumpPreset"/> class.
		/// </summary>
		public PocketPumpPreset() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DataTrac.PocketPumpPreset"/> class,
		/// copying settings from another instance.
		/// </summary>
		/// <param name="other">Preset to copy.</param>
		public PocketPumpPreset(PumpPreset other) : base(other) {
		}

		/// <summary>
		/// Validates the flow rate.
		/// </summary>
		protected override void ValidateFlowRate() {
			// Validation for constant flow mode
			if((OperatingMode == OperatingMode.ConstantFlow) && (FlowRate != 0)) {
				// Zero is exempt from the range check. Bounds are inclusive, so 5 and 500 pass and
				// 4 or 501 fail.
				if((FlowRate < 5) || (FlowRate > 500)) {
					AddError("FlowRate", INVALID_FLOW);
					return;
				}
			}

			// Reached for valid values, for zero and for other modes. Only this class's flow
			// message is removed.
			RemoveError("FlowRate", INVALID_FLOW);
		}

		/// <summary>
		/// Validates the pressure.
		/// </summary>
		protected override void ValidatePressure() {
			// Validation for constant pressure mode
			if(OperatingMode == OperatingMode.ConstantPressure) {
				// Unlike flow, zero gets no exemption here. Bounds are inclusive.
				if((Pressure < 1.0) || (Pressure > 20.0)) {
					AddError("Pressure", INVALID_PRESSURE);
					return;
				}
			}

			RemoveError("Pressure", INVALID_PRESSURE);
		}

		/// <summary>
		/// Gets or sets the unit used to show the flow rate.
		/// </summary>
		/// <value>Unit for flow rate.</value>
		public override FlowUnit FlowUnit {
			get {
				return FlowUnit.mLMin;
			} set {
				// Only mL/min is accepted. Any other unit throws, and the getter always reports
				// mL/min.
				if(value != FlowUnit.mLMin) {
					throw new ArgumentException();
				}
			}
		}

		/// <summary>
		/// Gets whether the pump supports constant pressure mode.
		/// </summary>
		/// <value>True if supports constant pressure mode.</value>
		public override bool IsConstantPressureSupported {
			get {
				return true;
			}
		}

		/// <summary>
		/// Gets the maximum length of the flow field text
		/// </summary>
		/// <value>Maximum number of digits in flow text.</value>
		public int MaxFlowLength {
			// Three digits cover the largest allowed flow of 500.
			get { return 3; }
		}
	}
}
