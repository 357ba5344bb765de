using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DataTrac {
	/// <summary>
	/// Provides settings specific to the Pocket Pump.
	/// </summary>
	public class PocketPumpSettings: IDataErrorInfo, INotifyPropertyChanged {
		/// <summary>
		/// Whether the settings have been edited by the user since being loaded.
		/// </summary>
		private bool isEdited;

		/// <summary>
		/// Whether a load failure should be reported.
		/// </summary>
		private bool tryAgain;

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Initializes a new instance of the <see cref="DataTrac.PocketPumpSettings"/> class.
		/// </summary>
		public PocketPumpSettings() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DataTrac.PocketPumpSettings"/> class,
		/// copying settings from another instance.
		/// </summary>
		/// <param name="other">Values to copy.</param>
		public PocketPumpSettings(PocketPumpSettings other) {
			// Only the combined LockPassword is copied, and its setter splits it back into the
			// four digits. TryAgain is not copied, so it starts false.
			DateFormat = other.DateFormat;
			TimeFormat = other.TimeFormat;
			SampleRate = other.SampleRate;
			AtmosphericPressureUnit = other.AtmosphericPressureUnit;
			TemperatureUnit = other.TemperatureUnit;
			DimTime = other.DimTime;
			LockTime = other.LockTime;
			LockEnabled = other.LockEnabled;
			STPTemperature = other.STPTemperature;
			STPPressure = other.STPPressure;
			LockPassword = other.LockPassword;
			IsEdited = other.IsEdited;
		}

		/// <summary>
		/// Gets or sets the date format.
		/// </summary>
		/// <value>The date format.</value>
		public DateFormat DateFormat {
			// Plain auto-properties raise no PropertyChanged. Only IsEdited and TryAgain notify
			// bound controls.
			get; set;
		}

		/// <summary>
		/// Gets or sets the time format.
		/// </summary>
		/// <value>The time format.</value>
		public TimeFormat TimeFormat {
			get; set;
		}

		/// <summary>
		/// Gets or sets the sample rate.
		/// </summary>
		/// <value>The sample rate.</value>
		public int SampleRate {
			get; set;
		}

		/// <summary>
		/// Gets or sets the atmospheric pressure unit.
		/// </summary>
		/// <value>The atmospheric pressure unit.</value>
		public AtmosphericPressureUnit AtmosphericPressureUnit {
			get; set;
		}

		/// <summary>
		/// Gets or sets the temperature unit.
		/// </summary>
		/// <value>The temperature unit.</value>
		public TemperatureUnit TemperatureUnit {
			get; set;
		}

		/// <summary>
		/// Gets or sets how long to wait in seconds before dimming the screen after start.
		/// </summary>
		/// <value>Seconds to wait before dimming.</value>
		public int DimTime {
			get; set;
		}

		/// <summary>
		/// Gets or sets how long to wait in seconds before locking the screen after start.
		/// </summary>
		/// <value>Seconds to wait before locking.</value>
		public int LockTime {
			get; set;
		}

		/// <summary>
		/// Gets or sets whether the screen lock is enabled.
		/// </summary>
		/// <c>true</c> if lock enabled; otherwise, <c>false</c>.
		public bool LockEnabled {
			get; set;
		}

		/// <summary>
		/// Gets or sets the STP temperature setting.
		/// </summary>
		/// <value>STP temperature.</value>
		public double STPTemperature {
			get; set;
		}

		/// <summary>
		/// Gets or sets the STP pressure setting.
		/// </summary>
		/// <value>STP pressure.</value>
		public double STPPressure {
			get; set;
		}
		
		/// <summary>
		/// Gets or sets the first digit of the lock password.
		/// </summary>
		/// <value>First integer digit.</value>
		public int LockPassword1 {
			get; set;
		}

		/// <summary>
		/// Gets or sets the second digit of the lock password.
		/// </summary>
		/// <value>Second integer digit.</value>
		public int LockPassword2 {
			get; set;
		}

		/// <summary>
		/// Gets or sets the third digit of the lock password.
		/// </summary>
		/// <value>Third integer digit.</value>
		public int LockPassword3 {
			get; set;
		}

		/// <summary>
		/// Gets or sets the fourth digit of the lock password.
		/// </summary>
		/// <value>Fourth integer digit.</value>
		public int LockPassword4 {
			get; set;
		}

		/// <summary>
		/// Gets or sets the lock password as one number equal to
		/// LockPassword1 * 1000 + LockPassword2 * 100 + LockPassword3 * 10 + LockPassword4.
		/// </summary>
		/// <value>The integer value.</value>
		public int LockPassword {
			get {
				// Combine and shift the values over.
				return LockPassword1 * 1000 + LockPassword2 * 100 + LockPassword3 * 10 + LockPassword4;
			} set {
				// Splits a value into decimal digits, e.g. 4725 gives 4, 7, 2, 5. Above 9999 the
				// extra digits stay in LockPassword1 (12345 gives 12, 3, 4, 5), and negative input
				// gives negative digits.
				LockPassword1 = value / 1000;
				value %= 1000;
				LockPassword2 = value / 100;
				value %= 100;
				LockPassword3 = value / 10;
				value %= 10;
				LockPassword4 = value;
			}
		}

		/// <summary>
		/// Gets or sets whether the settings have been changed by the user since last load.
		/// </summary>
		/// <c>true</c> if is changed; otherwise, <c>false</c>.
		public bool IsEdited {
			get {
				return isEdited;
			} set {
				isEdited = value;
				OnPropertyChanged("IsEdited");
			}
		}

		/// <summary>
		/// Gets or sets whether a load failure should be reported.
		/// </summary>
		/// <c>true</c> if failed; otherwise, <c>false</c>.
		public bool TryAgain {
			get {
				return tryAgain;
			} set {
				tryAgain = value;
				OnPropertyChanged("TryAgain");
			}
		}

		#region IDataErrorInfo Members
		/// <summary>
		/// Gets the error.
		/// </summary>
		/// <value>The error.</value>
		public string Error {
			// Null means no object-level error. Per-field errors come from the indexer.
			get { return null; }
		}

		/// <summary>
		/// Gets the error string for the specified field.
		/// </summary>
		/// <param name="columnName">Field name.</param>
		/// <returns>Error string.</returns>
		public string this[string columnName] {
			get {
				// Only the two STP fields are validated. Every other field returns an empty
				// string, which WPF treats as valid.
				switch(columnName) {
				case "STPTemperature":
					// Bounds are inclusive: 0.0 and 30.0 both pass.
					if((STPTemperature < 0.0) ||
						(STPTemperature > 30.0)) {
						return "STP Temperature must be 0–30°C";
					}
					break;

				case "STPPressure":
					// Bounds are inclusive: 99.0 and 102.0 both pass.
					if((STPPressure < 99.0) ||
						(STPPressure > 102.0)) {
						return "STP pressure must be 99.000–102.000 kPa";
					}
					break;
				}

				return string.Empty;
			}
		}

		#endregion

		#region Helper Functions
		/// <summary>
		/// Helper method for raising property chanded events.
		/// </summary>
		/// <param name="name">Name of the property that changed.</param>
		protected void OnPropertyChanged(string name) {
			// The handler is copied to a local so a subscriber removed between the null check and
			// the call cannot cause a null invocation.
			var handler = PropertyChanged;
			if(handler != null) {
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		#endregion
	}
}
