using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace DataTrac
{
	public class PocketPumpManager : IDisposable
	{
		private static PocketPumpManager instance = new PocketPumpManager();

		private readonly int READ_TIMEOUT = 2000;
		private readonly int CONNECT_TIMEOUT = 5000;
		private readonly int HISTORY_TIMEOUT = 10000;

		private Thread scanThread;
		private AutoResetEvent startScanningEvent = new AutoResetEvent(true);
		private AutoResetEvent stopScanningEvent = new AutoResetEvent(false);

		// These are to allow asynchronous cancellation of a long-running connection task (e.g. when closing the connect window).
		private object asyncTaskLock = new object(); // Used to protect CancellationTokenSource.
		private CancellationTokenSource currentConnection = new CancellationTokenSource();
		private AutoResetEvent connectionEvent = new AutoResetEvent(true);

		private SerialPort serialPort;
		private object serialPortLock = new object();

		private object pumpsLock = new object();
		/// <summary>
		/// Sorted by serial number with ordinal-culture comparison, so pumps are listed in serial
		/// order and duplicates are dropped.
		/// </summary>
		private SortedSet<PumpIdentifier> accumulatedPumps = new SortedSet<PumpIdentifier>(
			Comparer<PumpIdentifier>.Create((a, b) => String.Compare(a.SerialNumber, b.SerialNumber)));
		private List<PumpIdentifier> pumps = new List<PumpIdentifier>();

		private Timer scanPumpsTimer;

		public static PocketPumpManager Instance
		{
			get
			{
				return instance;
			}
		}

		private PocketPumpManager() { }

		private void ScanLoop()
		{
			// The loop ends once the port is closed or serialPort is set to null; each pass first
			// waits for startScanningEvent, which starts signalled so the first scan begins at
			// once.
			while (serialPort != null && serialPort.IsOpen)
			{
				startScanningEvent.WaitOne();

				try
				{
					// If start fails, break out of this loop and wait for Start event to happen again
					serialPort.ReadTimeout = READ_TIMEOUT;
					lock (serialPortLock)
					{
						// ATS turns on scan (auto connect) mode; ATH in the finally turns it off
						// again whether the scan ended normally or threw.
						WriteLine("ATS");
						DateTime startTime = DateTime.Now;
						while (!ReadLine().StartsWith("OK"))
						{
							if (DateTime.Now - startTime > TimeSpan.FromSeconds(1.0))
							{
								throw new TimeoutException();
							}
						}
					}

					try
					{
						// Scanning continues while the pump-list timer is enabled; StopScan clears
						// it and then waits for stopScanningEvent, set below after ATH is sent.
						while (scanPumpsTimer.Enabled)
						{
							try
							{
								// ReadLine blocks up to timeout waiting for a line to be available.
								// Hold the lock while reading.
								string line;

								lock (serialPortLock)
								{
									// The port read timeout is held under the lock so a session
									// cannot take the port mid-line; a timeout just retries the
									// enabled check.
									line = serialPort.ReadLine();
								}

								if (line.StartsWith("RESP"))
								{
									string[] args = line.Split(' ');

									lock (pumpsLock)
									{
										// RESP fields are space-separated: index 1 is used as the
										// address and index 3 as the serial number, so a line with
										// fewer than four fields throws.
										string id = args[3];

										// Ultra alt serial numbers should be transmitted as 0x00035000
										// instead of 400000.  Translate.
										// This might actually be a firmware bug.
										PumpIdentifier pump;
										try
										{
											int n = int.Parse(args[3], CultureInfo.InvariantCulture);
											// Example: a reported 400123 becomes serial 200123 and
											// the pump is marked alt; values below 400000 or
											// unparsable ones are kept as sent.
											if (n >= 400000)
											{
												pump = new PumpIdentifier((n - 200000).ToString(), args[1], isAlt: true);
											}
											else
											{
												pump = new PumpIdentifier(args[3], args[1]);
											}
										}
										catch (Exception ex)
										{
											pump = new PumpIdentifier(args[3], args[1]);
										}

										// The set is keyed by serial number only, so repeated
										// announcements of one pump during a 2-second window
										// collapse to one entry.
										accumulatedPumps.Add(pump);
									}
								}
							}
							catch (TimeoutException)
							{
							}
						}
					}
					finally
					{
						// Make sure we exit Auto Connect mode after break.
						try
						{
							lock (serialPortLock)
							{
								WriteLine("ATH");
								DateTime startTime = DateTime.Now;
								while (!ReadLine().StartsWith("OK"))
								{
									if (DateTime.Now - startTime > TimeSpan.FromSeconds(1.0))
									throw new TimeoutException();
								}
							}
						}
						catch (Exception)
						{
						}
					}
				}
				catch (TimeoutException ex)
				{
					startScanningEvent.Set();

					continue;
				}
				catch (Exception ex)
				{
				}

				// Signals StopScan that this scan pass has finished and the port is free.
				stopScanningEvent.Set();
			}
		}

		public void Dispose()
		{
			CancelAsyncTask();
			// Waits for any running session to release the pump before the scan is stopped and the
			// port is closed.
			connectionEvent.WaitOne();
			StopScan();

			lock (serialPortLock)
			{
				if (serialPort != null)
				{
					if (serialPort.IsOpen)
						serialPort.Close();

					serialPort = null;

					// Wakes the scan thread blocked on startScanningEvent; with serialPort now
					// null its loop condition fails and the thread exits.
					startScanningEvent.Set();
				}
			}
		}

		public void Start()
		{
			try
			{
				//Find the bluetooth COM port
				string bluetoothCom = Bluetooth.GetPort();

				// Create a Port object with our desired settings.
				serialPort = new SerialPort();
				serialPort.PortName = bluetoothCom;
				serialPort.BaudRate = 9600;
				serialPort.Parity = Parity.None;
				serialPort.StopBits = StopBits.One;
				serialPort.DataBits = 8;
				serialPort.Handshake = Handshake.RequestToSend;
				serialPort.NewLine = "\r\n";
				serialPort.Open();

				// Disconnect in case the last instance of the program didn't clean up after itself.
				Disconnect();

				// Set station name to something that isn't terrible.
				WriteLine("ATC 03 07 C800");
				ReadLine();

				// Start scanning thread.
				scanThread = new Thread(new ThreadStart(ScanLoop));
				scanThread.Name = "Scan Thread";
				scanThread.Start();

				scanPumpsTimer = new Timer(2000.0);
				scanPumpsTimer.Elapsed += new ElapsedEventHandler(OnUpdatePumps);
				scanPumpsTimer.AutoReset = true;
				scanPumpsTimer.Enabled = true;
			}
			catch (Exception ex)
			{
				// On any start failure the port is closed and serialPort is left null, so StartScan,
				// StopScan and the scan loop treat the manager as not running.
				if (serialPort != null)
					serialPort.Close();
				serialPort = null;
				throw;
			}
		}

		/// <summary>
		/// Resume station scanning.
		/// </summary>
		private void StartScan()
		{
			if (serialPort != null)
			{
				try
				{
					scanPumpsTimer.Enabled = true;
					startScanningEvent.Set();
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// Pause station scanning.
		/// </summary>
		private void StopScan()
		{
			if (serialPort != null)
			{
				try
				{
					scanPumpsTimer.Enabled = false;
					stopScanningEvent.WaitOne();
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// Start bidirectional traffic with a pump.  This must be cleared with Disconnect first.
		/// Station mode should be turned off, and connect mode enabled after this returns true.
		/// </summary>
		/// <param name="pump">Pump to connect to.</param>
		/// <exception cref="TimeoutException"></exception>
		public bool Connect(PumpIdentifier pump)
		{
			int retries = 5;

			// Up to 5 attempts; only a DISC reply (busy) retries, after 250 ms, while NORX fails
			// at once.
			while (retries-- > 0)
			{
				string line;

				lock (serialPortLock)
				{
					serialPort.ReadTimeout = CONNECT_TIMEOUT;

					// Assumption: Station mode is on, Connect mode is off, and we will wait for conclusive answer
					// on viable/nonviable.
					WriteLine("ATD " + pump.Address);

					// There can be any number of these scan announcements in flight, so loop until we get a "real" answer.
					do
					{
						line = ReadLine();
					} while (!(line == "DATA" || line == "NORX" || line.StartsWith ("DISC")));

					// Back to default timeout.
					serialPort.ReadTimeout = READ_TIMEOUT;
				}

				if (line == "DATA")
					return true;

				if (line == "NORX")
					return false;

				// Busy; try again in a bit.
				Thread.Sleep(250);
			}

			return false;
		}

		/// <summary>
		/// Stop bidirectional traffic with a pump to enable station mode again.
		/// </summary>
		/// <exception cref="TimeoutException"></exception>
		public void Disconnect()
		{
			lock (serialPortLock)
			{
				bool success = false;

				serialPort.ReadTimeout = READ_TIMEOUT;

				// Retries forever on timeouts; this returns only after some line is read back.
				while (!success)
				{
					try
					{
						// This can time out if already in station mode; I'm not sure there's a way around that.
						WriteLine("#!DiSc!");
						ReadLine();
						success = true;
					}
					catch (TimeoutException)
					{
						// Keep going till we force it.
					}
				}

				// Disable auto timeout mode, although this is actually serial port level.
				serialPort.ReadTimeout = SerialPort.InfiniteTimeout;
			}
		}

		/// <summary>
		/// Check the pump state and throw if not Idle.  Throws generic exceptions.
		/// </summary>
		private void ThrowIfPumpBusy()
		{
			if (GetPumpState() != RunState.Idle)
				throw new PumpBusyException();
		}

		/// <summary>
		/// Cancels the current asynchronous pump task.
		/// </summary>
		/// <returns>A new CancellationToken for the next connection.</returns>
		public CancellationToken CancelAsyncTask()
		{
			lock (asyncTaskLock)
			{
				// Cancel any existing connections and set a new CancellationToken for new connections.
				currentConnection.Cancel();
				currentConnection = new CancellationTokenSource();
				return currentConnection.Token;
			}
		}

		/// <summary>
		/// Base function to connect to a pump and perform an action on it.  Handles serial connection
		/// setup and teardown.
		/// Returns a Task that you should call ContinueWith on in order to resume in the UI thread once connection
		/// is finished.
		/// 
		/// Sample usage:
		/// PocketPumpManager.Instance.GetSettings(info).ContinueWith(result =>
		///            { Action(() => { renderSettings(result.Result); }); });
		/// </summary>
		/// <param name="pump">The pump to connect to.</param>
		/// <param name="operation">A function that takes a CancellationToken that you can use to check
		/// if the connection is cancelled.</param>
		/// <returns></returns>
		private delegate object ConnectedPumpOperation(CancellationToken token);
		private async Task<object> ConnectAndPerform(PumpIdentifier pump, ConnectedPumpOperation operation)
		{
			// This needs to capture the thread so the operation can check for cancellation while it is running.
			CancellationToken token = CancelAsyncTask();

			// The operation runs on a pool thread; connectionEvent makes pump sessions run one at
			// a time, and scanning is paused for the whole session.
			return await Task.Run(() =>
			{
				object result = null;

				//
				// Begin Connected Activity
				//

				// Wait for exclusive access to the pump.
				connectionEvent.WaitOne();

				try
				{
					// Abort a task if it has been cancelled.
					token.ThrowIfCancellationRequested();

					// Scanning has to be paused before ATD, otherwise the scan thread would read
					// the connect reply off the shared port.
					StopScan();
					try
					{
						if (!Connect(pump))
						{
							throw new ConnectFailedException();
						}

						result = operation(token);
					}
					finally
					{
						// Disconnect and StartScan run even when the operation throws, so the link
						// returns to station mode after every session.
						Disconnect();
						StartScan();
					}

					// A cancellation noticed after the operation finished still discards the
					// result by throwing here, after cleanup is done.
					token.ThrowIfCancellationRequested();
				}
				finally
				{
					//
					// End Connected Activity
					//
					connectionEvent.Set();
				}

				return result;
			});
		}

		private string GetSetting(string key)
		{
			string value = String.Empty;

			WriteLine("get " + key);
			string resp = ReadLine();
			// Returns an empty string when the reply is not "key=..."; only the part after the
			// first "=" is kept, so values containing "=" are cut short.
			if (resp.StartsWith(key + "="))
				value = resp.Split('=')[1];

			return value;
		}

		private int GetSettingInt(string key)
		{
			string value = GetSetting(key);
			try
			{
				// Empty or non-numeric values yield 0, which callers cannot tell apart from a real
				// 0.
				return int.Parse(value, CultureInfo.InvariantCulture);
			}
			catch (Exception ex)
			{
			}

			return 0;
		}

		private void SetSetting(string key, string value)
		{
			WriteLine("set " + key + "=" + value);
			ReadLine();
		}

		private void SetSettingInt(string key, int value)
		{
			SetSetting(key, String.Format(CultureInfo.InvariantCulture, "{0}", value));
		}

		/// <summary>
		/// Compare versions in the format 1.0.0.  I don't think the pump can produce the last field reliably.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns>Gives an indication of sorting order:
		///    1: a &gt; b
		///    0: a == b
		///   -1: a &lt; b
		/// </returns>
		public static int CompareVersions(string a, string b)
		{
			string[] aParts = a.Split('.');
			string[] bParts = b.Split('.');

			// Only the first three dot-separated fields are compared; fewer than three parts
			// throws IndexOutOfRangeException, and a non-numeric field counts as 0.
			for (int i = 0; i < 3; i++)
			{
				int aPart = 0;
				int bPart = 0;

				int.TryParse(aParts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out aPart);
				int.TryParse(bParts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out bPart);

				if (aPart > bPart)
					return 1;
				else if (aPart < bPart)
					return -1;
			}

			return 0;
		}

		/// <summary>
		/// Get static info from the pump, including serial number, run time, and firmware version.
		/// </summary>
		/// <param name="pump">Pump to get info from.</param>
		/// <returns>Task that on ContinueWith produces a PumpInfo object.</returns>
		/// <exception cref="TimeoutException"></exception>
		public async Task<PumpInfo> GetPumpInfo(PumpIdentifier pump)
		{
			return (PumpInfo)await ConnectAndPerform(pump, (token) =>
			{
				ThrowIfPumpBusy();

				PumpInfo info = new PumpInfo();

				info.SerialNumber = GetSetting("mfgsn");

				// We get serial number as 0x4xxxx,
				// so convert it to the "proper" 0x2xxxx.
				try
				{
					int snl = int.Parse(info.SerialNumber, CultureInfo.InvariantCulture);
					// Example: mfgsn 400456 is shown as 200456 (400456 - 200000), as the scan
					// lists it; values below 400000 are left unchanged.
					if (snl >= 400000)
						info.SerialNumber = (snl - 200000).ToString();
				}
				catch (FormatException ex)
				{
				}
				token.ThrowIfCancellationRequested();

				info.TotalRunTime = TimeSpan.FromSeconds(GetSettingInt("truntime"));
				token.ThrowIfCancellationRequested();
                
				// Integer division: a tvolume of 12999 gives 12, dropping the fraction.
				info.TotalVolume = GetSettingInt("tvolume")/1000;
				token.ThrowIfCancellationRequested();

				string manuDate = GetSetting("manudate");
				try
				{
					info.ManufactureDate = DateTime.Parse(manuDate, CultureInfo.InvariantCulture);
				}
				catch (FormatException ex)
				{
					// An unparsable manufacture date becomes DateTime.MinValue.
					info.ManufactureDate = new DateTime();
				}
				token.ThrowIfCancellationRequested();

				info.FirmwareVersion = GetSetting("fwversion");
				token.ThrowIfCancellationRequested();

				WriteLine("log search 0");
				SortedDictionary<string, string> statusValues = ParseLog(ReadLine());
				// "log search 0" reply must hold a count field; a missing key throws
				// KeyNotFoundException.
				info.HistoryRecords = Int32.Parse(statusValues["count"], CultureInfo.InvariantCulture);
				// A record line follows the count; it is read so it does not linger on the port.
				ReadLine();
				return info;
			});
		}

		/// <summary>
		/// Get various settings from the pump.
		/// </summary>
		/// <param name="pump">The pump to talk to.</param>
		/// <returns>Task that on ContinueWith produces a PocketPumpSettings object.</returns>
		/// <exception cref="TimeoutException"></exception>
		public async Task<PocketPumpSettings> GetSettings(PumpIdentifier pump)
		{
			return (PocketPumpSettings)await ConnectAndPerform(pump, (token) =>
			{
				ThrowIfPumpBusy();

				PocketPumpSettings settings = new PocketPumpSettings();

				// Set to true right after construction, before any value is read from the pump.
				settings.IsEdited = true;

				settings.DateFormat = Serialize.Read(GetSetting(DATE_FORMAT_KEY), DateFormat.InternationalDDMMYYYY);
				token.ThrowIfCancellationRequested();

				settings.TimeFormat = Serialize.Read(GetSetting(TIME_FORMAT_KEY), TimeFormat.TwentyFourHour);
				token.ThrowIfCancellationRequested();

				// Any rate other than 5 is shown as 1.
				if (GetSettingInt(SAMPLE_RATE_KEY) == 5)
				{
					settings.SampleRate = 5;
				}
				else
				{
					settings.SampleRate = 1;
				}
				token.ThrowIfCancellationRequested();

				settings.AtmosphericPressureUnit = Serialize.Read(GetSetting(ATMOSPHERIC_PRESSURE_UNIT_KEY), AtmosphericPressureUnit.Kilopascals);
				token.ThrowIfCancellationRequested();

				settings.TemperatureUnit = Serialize.Read(GetSetting(TEMPERATURE_UNIT_KEY), TemperatureUnit.Celsius);
				token.ThrowIfCancellationRequested();

				// Stored in tenths on the pump: 250 reads as 25.0; SaveSettings multiplies back by
				// 10 and rounds.
				settings.STPTemperature = GetSettingInt(STP_TEMPERATURE_KEY) / 10.0;
				token.ThrowIfCancellationRequested();

				// Stored in thousandths: 101325 reads as 101.325.
				settings.STPPressure = GetSettingInt(STP_PRESSURE_KEY) / 1000.0;
				token.ThrowIfCancellationRequested();

				int dimTime = GetSettingInt(DIM_TIME_KEY);
				// Values outside 0, 1, 2, 5 and 10 fall back to 1; the lock time below follows the
				// same rule.
				if (dimTime == 0 || dimTime == 1 || dimTime == 2 || dimTime == 5 || dimTime == 10)
				{
					settings.DimTime = dimTime;
				}
				else
				{
					settings.DimTime = 1;
				}
				token.ThrowIfCancellationRequested();

				int lockTime = GetSettingInt(LOCK_TIME_KEY);
				if (lockTime == 0 || lockTime == 1 || lockTime == 2 || lockTime == 5 || lockTime == 10)
				{
					settings.LockTime = lockTime;
				}
				else
				{
					settings.LockTime = 1;
				}
				token.ThrowIfCancellationRequested();

				settings.LockEnabled = GetSetting(LOCK_ENABLED_KEY) != "0";
				token.ThrowIfCancellationRequested();

				// Password is supposed to be 1 - 4 digits; value of 0 means lock is effectively disabled.
				int password = GetSettingInt(LOCK_PASSWORD_KEY);
				// Values above 9999 are reset to 0, which the comment above treats as the lock
				// being off.
				if (password > 9999)
					password = 0;

				settings.LockPassword = password;
				token.ThrowIfCancellationRequested();

				return settings;
			});
		}

		/// <summary>
		/// Synchronize the pump's clock to the system time.
		/// </summary>
		/// <param name="pump">Pump to work with.</param>
		/// <exception cref="TimeoutException"></exception>
		public async Task SetClock(PumpIdentifier pump)
		{
			await ConnectAndPerform(pump, (token) =>
			{
				ThrowIfPumpBusy();
				// Local time, formatted with the invariant culture's Gregorian calendar and fixed
				// separators.
				SetSetting(RTC_KEY, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

				return null;
			});
		}

		/// <summary>
		/// Save settings to the pump.
		/// </summary>
		/// <param name="pump">Pump to work with.</param>
		/// <param name="settings">Settings to save.</param>
		public async Task SaveSettings(PumpIdentifier pump, PocketPumpSettings settings)
		{
			await ConnectAndPerform(pump, (token) =>
			{
				ThrowIfPumpBusy();

				SetSetting(DATE_FORMAT_KEY, Serialize.Write(settings.DateFormat));
				SetSetting(TIME_FORMAT_KEY, Serialize.Write(settings.TimeFormat));
				SetSettingInt(SAMPLE_RATE_KEY, settings.SampleRate);
				SetSetting(ATMOSPHERIC_PRESSURE_UNIT_KEY, Serialize.Write(settings.AtmosphericPressureUnit));
				SetSetting(TEMPERATURE_UNIT_KEY, Serialize.Write(settings.TemperatureUnit));
				SetSettingInt(DIM_TIME_KEY, settings.DimTime);
				SetSettingInt(LOCK_TIME_KEY, settings.LockTime);
				SetSettingInt(LOCK_ENABLED_KEY, settings.LockEnabled ? 1 : 0);
				SetSettingInt(LOCK_PASSWORD_KEY, settings.LockPassword);
				SetSettingInt(STP_TEMPERATURE_KEY, (int)Math.Round(settings.STPTemperature * 10));
				SetSettingInt(STP_PRESSURE_KEY, (int)Math.Round(settings.STPPressure * 1000));

				return null;
			});
		}

		private HistoryRecord ReadRecord(bool IsConnectPump)
		{
			string record = ReadLine();

			HistoryRecord result = new HistoryRecord() { IsConnectPump = IsConnectPump };
			// Record layout is comma-separated with a 4-character prefix before the index in field
			// 0; connect-pump records need 22 fields, others 20.
			string[] values = record.Split(commas);

			result.Index = int.Parse(values[0].Substring(4), CultureInfo.InvariantCulture);

			try
			{
				result.Timestamp = DateTime.Parse(values[1], CultureInfo.InvariantCulture);
			}
			catch (FormatException ex)
			{

			}

			result.SampleId = uint.Parse(values[2], CultureInfo.InvariantCulture);

			int status = int.Parse(values[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			result.IsMotorOn = (status & 0x01) == 0x01;
			result.IsConstantPressure = (status & 0x02) == 0x02;
			result.IsCalibrated = (status & 0x04) == 0x04;
			result.IsIntermittent = (status & 0x08) == 0x08;
			// The low bits are flags; the record type is taken from bits 8 and up.
			result.Type = (HistoryRecordType)(status >> 8);

			// Rate scale depends on mode and pump: tenths for constant pressure, hundredths for
			// connect-pump flow, whole units otherwise.
			if (result.IsConstantPressure)
			{
				// Constant Pressure
				result.Rate = int.Parse(values[4], CultureInfo.InvariantCulture) / 10.0;
			}
			else if (IsConnectPump)
			{
				// Constant Flow for Ultra/Alt
				result.Rate = int.Parse(values[4], CultureInfo.InvariantCulture) / 100.0;
			}
			else
			{
				// Constant Flow for Pocket
				result.Rate = int.Parse(values[4], CultureInfo.InvariantCulture);
			}
            
			switch(result.Type)
			{
				// For these types field 5 is used as a raw whole number; for all other types it is
				// divided by 1000.
				case HistoryRecordType.Power:
				case HistoryRecordType.Calibrate:
				case HistoryRecordType.Fault:
					result.TotalVolume = (int)uint.Parse(values[5], CultureInfo.InvariantCulture);
					break;

				default:
					result.TotalVolume = uint.Parse(values[5], CultureInfo.InvariantCulture) / 1000.0;
					break;
			}

			result.TotalTime = TimeSpan.FromSeconds(uint.Parse(values[6], CultureInfo.InvariantCulture));
			result.OnTime = TimeSpan.FromSeconds(uint.Parse(values[7], CultureInfo.InvariantCulture));
			result.InletPressure = int.Parse(values[8], CultureInfo.InvariantCulture) / 10.0;
			result.InletPressureAverage = int.Parse(values[9], CultureInfo.InvariantCulture) / 10.0;
			result.InletTemperature = int.Parse(values[10], CultureInfo.InvariantCulture) / 10.0;
			result.InletTemperatureAverage = int.Parse(values[11], CultureInfo.InvariantCulture) / 10.0;
			result.AtmosphericPressure = int.Parse(values[12], CultureInfo.InvariantCulture) / 100.0;
			result.AtmosphericPressureAverage = int.Parse(values[13], CultureInfo.InvariantCulture) / 100.0;
			result.AtmosphericTemperature = int.Parse(values[14], CultureInfo.InvariantCulture) / 10.0;
			result.AtmosphericTemperatureAverage = int.Parse(values[15], CultureInfo.InvariantCulture) / 10.0;
			result.BatteryVoltage = int.Parse(values[16], CultureInfo.InvariantCulture) / 1000.0;
			result.BatteryPercent = int.Parse(values[17], CultureInfo.InvariantCulture);

			if (IsConnectPump)
				result.CalOffset = double.Parse(values[18], CultureInfo.InvariantCulture);
			else
				result.Accelerometer = int.Parse(values[18], CultureInfo.InvariantCulture);

			result.DAC = int.Parse(values[19], CultureInfo.InvariantCulture);
			if (IsConnectPump)
			{
				result.Flow = double.Parse(values[20], CultureInfo.InvariantCulture) / 100.0;
				result.TotalFaults = int.Parse(values[21], CultureInfo.InvariantCulture);
			}

			return result;
		}
        
		private SortedDictionary<string, string> ParseLog(string line)
		{
			SortedDictionary<string, string> result = new SortedDictionary<string, string>();
			foreach (string s in line.Split( new char[] {',',' '}, StringSplitOptions.RemoveEmptyEntries))
			{
				int p = s.IndexOf('=');
				if (p >= 0)
				{
					result[s.Substring(0,p)] = s.Substring(p+1);
				}
			}

			return result;
		}

		/// <summary>
		/// Load history from the pump.
		/// </summary>
		/// <param name="pump">Pump to work with.</param>
		/// <param name="lastRecord">Most recent record to retrieve.</param>
		/// <param name="progress">Returns progress on loading history.</param>
		/// <param name="records">Receives the history records.</param>
		public async Task LoadHistory(PumpIdentifier pump, DateTime lastRecord, PumpProgress progress, List<HistoryRecord> records)
		{
			await ConnectAndPerform(pump, (token) =>
			{
				ThrowIfPumpBusy();

				DateTime startTime = DateTime.Now;

				try
				{
					// Raised for the whole load and not restored here; Disconnect resets the
					// timeout at session end.
					serialPort.ReadTimeout = HISTORY_TIMEOUT;
					token.ThrowIfCancellationRequested();

					int total;

					lock (serialPortLock)
					{
						String s = String.Format(CultureInfo.InvariantCulture, "log search {0:yyyy-MM-dd HH:mm:ss}", lastRecord);
						WriteLine(s);
						SortedDictionary<string, string> statusValues = ParseLog(ReadLine());
						total = Int32.Parse(statusValues["count"], CultureInfo.InvariantCulture);

						// A count of 0 still returns one line, which is read and thrown away so it
						// does not linger on the port.
						if (total > 0)
						{
							total = total - 1;

							// The next "log next" is sent before reading the current record, so
							// one request is always queued ahead of the read.
							if (total > 0)
							{
								WriteLine("log next");
							}

							records.Add(ReadRecord(pump.IsAlt));
						}
						else
						{
							ReadRecord(pump.IsAlt);
						}
					}

					token.ThrowIfCancellationRequested();

					if (total > 0)
					{
						progress.IsActive = true;
						progress.TotalRecords = total;
					}

					// total was reduced by one for the record read under the first lock, so
					// progress counts only the remaining records.
					for (int index = 0; index < total; index++)
					{
						progress.CurrentRecord = index + 1;

						lock (serialPortLock)
						{
							// No request is sent for the final record, because the loop above
							// already queued it.
							if (index < total - 1)
							{
								WriteLine("log next");
							}

							records.Add(ReadRecord(pump.IsAlt));
						}
						token.ThrowIfCancellationRequested();
					}
				}
				catch (OperationCanceledException ex)
				{
				}

				progress.IsActive = false;

				Console.WriteLine("{0} to load {1} records", DateTime.Now - startTime, records.Count);
				return null;
			});
		}

		/// <summary>
		/// Gets a list of pumps that have been scanned so far.
		/// </summary>
		public List<PumpIdentifier> GetPumps()
		{
			return pumps.ToList();
		}

		/// <summary>
		/// Get a list of pumps that are compatible by their alt or normal status with a particular preset.
		/// </summary>
		/// <param name="preset"></param>
		/// <returns>List of compatible pumps.</returns>
		public List<PumpIdentifier> GetCompatiblePumps(PumpPreset preset)
		{
			List<PumpIdentifier> compatiblePumps = new List<PumpIdentifier>();
			bool isAlt = preset is ConnectPumpPreset;

			foreach (PumpIdentifier pump in pumps)
			{
				if (pump.IsAlt == isAlt)
				{
					compatiblePumps.Add(pump);
				}
			}

			return compatiblePumps;
		}

		/// <summary>
		/// Gets a list of pumps that are compatible using the alt or normal calibration with the specified pump.
		/// </summary>
		/// <param name="id"></param>
		/// <returns>List of compatible pumps.</returns>
		public List<PumpIdentifier> GetCompatiblePumps(PumpIdentifier id)
		{
			List<PumpIdentifier> compatiblePumps = new List<PumpIdentifier>();

			foreach (PumpIdentifier pump in pumps)
			{
				if (pump.IsAlt == id.IsAlt)
				{
					compatiblePumps.Add(pump);
				}
			}

			return compatiblePumps;
		}

		public delegate void PumpListUpdatedEventHandler(List<PumpIdentifier> pumps);
		public event PumpListUpdatedEventHandler PumpListUpdated;

		private void OnUpdatePumps(Object source, ElapsedEventArgs e)
		{
			lock (pumpsLock)
			{
				// Every 2 seconds the list is replaced by what was heard since the last tick, so a
				// pump that goes quiet for one interval drops out.
				pumps = accumulatedPumps.ToList();
				accumulatedPumps.Clear();
			}

			PumpListUpdatedEventHandler h = PumpListUpdated;
			if (h != null)
			{
				// Raised on the timer's pool thread, not the UI thread; handlers get the live
				// list, which the next tick replaces rather than edits.
				h(pumps);
			}
		}

		public delegate void MonitorConnectedEventHandler(PumpControl control);
		public event MonitorConnectedEventHandler MonitorConnected;

		public delegate void MonitorStatusEventHandler(PumpMonitor monitor);
		public event MonitorStatusEventHandler MonitorStatus;

		private static readonly string DATE_FORMAT_KEY = "datefmt";
		private static readonly string TIME_FORMAT_KEY = "timefmt";
		private static readonly string SAMPLE_RATE_KEY = "smplrate";
		private static readonly string ATMOSPHERIC_PRESSURE_UNIT_KEY = "presunit";
		private static readonly string TEMPERATURE_UNIT_KEY = "tempunit";
		private static readonly string DIM_TIME_KEY = "dimtime";
		private static readonly string LOCK_TIME_KEY = "locktime";
		private static readonly string LOCK_ENABLED_KEY = "lockon";
		private static readonly string LOCK_PASSWORD_KEY = "lockpw";
		private static readonly string RTC_KEY = "rtc";
		private static readonly string FLOW_KEY = "flow";
		private static readonly string PRESSURE_KEY = "pressure";
		private static readonly string STP_TEMPERATURE_KEY = "stptemp";
		private static readonly string STP_PRESSURE_KEY = "stppres";

		protected virtual void OnMonitorConnected(PumpControl control)
		{
			if (MonitorConnected != null)
			{
				MonitorConnected(control);
			}
		}

		protected virtual void OnMonitorStatus(PumpMonitor monitor)
		{
			if (MonitorStatus != null)
			{
				MonitorStatus(monitor);
			}
		}

		// Return SortedDictionary of Pump Run Status.
		private SortedDictionary<string, string> GetPumpStatus()
		{
			SortedDictionary<string, string> statusValues = new SortedDictionary<string, string>();
			string line;

			lock (serialPortLock)
			{
				WriteLine("pump status");
				line = ReadLine();
			}

			foreach (string s in line.Split( new char[] {',',' '}, StringSplitOptions.RemoveEmptyEntries))
			{
				int p = s.IndexOf('=');
				if (p >= 0)
				{
					statusValues[s.Substring(0,p)] = s.Substring(p+1);
				}
			}

			return statusValues;
		}

		private RunState ParseState(string state)
		{
			switch (int.Parse(state, CultureInfo.InvariantCulture))
			{
				case 1:
					return RunState.Running;
				case 2:
					return RunState.Paused;
				default:
					return RunState.Idle;
			}
		}

		private RunState GetPumpState()
		{
			SortedDictionary<string, string> statusValues = GetPumpStatus();
			return ParseState(statusValues["state"]);
		}

		public async Task Monitor(PumpIdentifier pump)
		{
			await ConnectAndPerform(pump, (token) =>
			{
				PumpControl control;

				if (pump.IsAlt)
					control = new ConnectPumpControl();
				else
					control = new PocketPumpControl();

				lock (serialPortLock)
				{
					WriteLine("mon");
					ReadLine();
				}
				token.ThrowIfCancellationRequested();

				// Connect pumps store flow divided by 10: a stored 25 shows as 250; StartPump and
				// StartCalibrate divide again on the way back.
				if (control is ConnectPumpControl)
					control.Flow = GetSettingInt(FLOW_KEY) * 10;
				else
					control.Flow = GetSettingInt(FLOW_KEY);

				token.ThrowIfCancellationRequested();

				control.Pressure = GetSettingInt(PRESSURE_KEY)/10.0;
				token.ThrowIfCancellationRequested();

				SortedDictionary<string, string> statusValues = GetPumpStatus();
				// State 6 is handled as an unfinished calibration; it is cancelled and reported as
				// Idle.
				if (int.Parse(statusValues["state"], CultureInfo.InvariantCulture) == 6)
				{
					// Calibration was left in progress; cancel it.
					lock (serialPortLock)
					{
						WriteLine("pump cal cancel");
						ReadLine();
					}

					control.RunState = RunState.Idle;
				}
				else
				{
					control.RunState = ParseState(statusValues["state"]);
				}

				if (statusValues.ContainsKey("cpressure") && statusValues["cpressure"] == "1")
				{
					control.OperatingMode = OperatingMode.ConstantPressure;
				}
				else
				{
					control.OperatingMode = OperatingMode.ConstantFlow;
				}
				token.ThrowIfCancellationRequested();
				OnMonitorConnected(control);

				// Polls once a second until cancelled; WaitOne on the token returns early, so
				// cancellation ends the wait at once.
				while (!token.IsCancellationRequested && serialPort != null)
				{
					CheckMonitor(control);
					token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(1000));
				}

				return null;
			});
		}

		private void CheckMonitor(PumpControl control)
		{
			string line;
			lock (serialPortLock)
			{
				// Connection closed by user.
				if (serialPort == null)
				{
					return;
				}

				WriteLine("mon");
				line = ReadLine();
			}

			PumpMonitor monitor = new PumpMonitor()
			{
				OperatingMode = control.OperatingMode
			};

			if (control is ConnectPumpControl)
				monitor.FlowUnit = FlowUnit.MicrolitersPerMinute;
			else
				monitor.FlowUnit = FlowUnit.MillilitersPerMinute; // For Pocket Pump

			// Expects the reply to start with "mon="; a shorter reply throws here, ending the
			// monitor session.
			foreach (string s in line.Substring("mon=".Length).Split(new char[] {',',' '}, StringSplitOptions.RemoveEmptyEntries))
			{
				int p = s.IndexOf('=');
				if (p >= 0)
				{
					string key = s.Substring(0, p);
					string value = s.Substring(p + 1);

					try
					{
						if (key == "dur")
						{
							monitor.Duration = TimeSpan.FromSeconds(int.Parse(value, CultureInfo.InvariantCulture));
						}
						else if (key == "ip")
						{
							monitor.CurrentInletPressure = (double)int.Parse(value, CultureInfo.InvariantCulture) / 10;
						}
						else if (key == "it")
						{
							monitor.CurrentTemperature = (double)int.Parse(value, CultureInfo.InvariantCulture) / 10;
						}
						else if (key == "ap")
						{
							monitor.CurrentAtmosphericPressure = (double)int.Parse(value, CultureInfo.InvariantCulture) / 100;
						}
						else if (key == "ipa")
						{
							monitor.AverageInletPressure = (double)int.Parse(value, CultureInfo.InvariantCulture) / 10;
						}
						else if (key == "ita")
						{
							monitor.AverageTemperature = (double)int.Parse(value, CultureInfo.InvariantCulture) / 10;
						}
						else if (key == "apa")
						{
							monitor.AverageAtmosphericPressure = (double)int.Parse(value, CultureInfo.InvariantCulture) / 100;
						}
						else if (key == "bp")
						{
							monitor.BatteryPercent = int.Parse(value, CultureInfo.InvariantCulture);
						}
						else if (key == "on")
						{
							monitor.RunTime = TimeSpan.FromSeconds(int.Parse(value, CultureInfo.InvariantCulture));
						}
						else if (key == "fl")
						{
							Console.WriteLine("fl: {0}", value);
							// Flow is always multiplied by 10, for both pump kinds, while FlowUnit
							// differs by kind.
							monitor.Flow = int.Parse(value, CultureInfo.InvariantCulture) * 10;
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("Parse error on monitor data from pump: {0}", ex);
					}
				}
			}

			OnMonitorStatus(monitor);
		}

		/// <summary>
		/// Start pump running with speed and pressure set by pump control parameters.
		/// </summary>
		/// <param name="control"></param>
		/// <returns></returns>
		public async Task StartPump(PumpControl control)
		{
			// Runs outside ConnectAndPerform, so it acts on whatever link is open, normally the
			// monitor session.
			await Task.Run(() =>
			{
				lock (serialPortLock)
				{
					if (control.OperatingMode == OperatingMode.ConstantFlow)
					{
						if (control is ConnectPumpControl)
							SetSettingInt(FLOW_KEY, control.Flow / 10);
						else
							SetSettingInt(FLOW_KEY, control.Flow);

						WriteLine("pump start");
						ReadLine();
					}
					else if (control.OperatingMode == OperatingMode.ConstantPressure)
					{
						// Truncated, not rounded: 1.99 is sent as 19.
						SetSettingInt(PRESSURE_KEY, (int)(control.Pressure * 10));
						WriteLine("pump start pressure");
						ReadLine();
					}
				}
			});
		}

		public async Task StopPump()
		{
			await Task.Run(() =>
			{
				lock (serialPortLock)
				{
					WriteLine("pump stop");
					ReadLine();
				}
			});
		}

		public async Task PausePump()
		{
			await Task.Run(() =>
			{
				lock (serialPortLock)
				{
					WriteLine("pump pause");
					ReadLine();
				}
			});
		}

		/// <summary>
		/// Returns a preset from the pump.  Not threadsafe.
		/// </summary>
		/// <param name="pump"></param>
		/// <param name="index"></param>
		/// <returns></returns>
		private PumpPreset GetPreset(PumpIdentifier pump, int index)
		{
			PumpPreset preset;

			if (pump.IsAlt)
				preset = new ConnectPumpPreset();
			else
				preset = new PocketPumpPreset();

			preset.Index = index;

			// The reply is comma-separated with flags in field 1, rate in 3, durations in minutes
			// in 4 to 6 and start time in 7.
			WriteLine(String.Format(CultureInfo.InvariantCulture, "preset load {0}", index));
			string[] loadFields = ReadLine().Split(',');

			PresetFlags flags = (PresetFlags)int.Parse(loadFields[1], CultureInfo.InvariantCulture);
			if ((flags & PresetFlags.ConstantPressure) == PresetFlags.ConstantPressure)
			{
				preset.OperatingMode = OperatingMode.ConstantPressure;
			}
			else
			{
				preset.OperatingMode = OperatingMode.ConstantFlow;
			}

			preset.Intermittent = ((flags & PresetFlags.IsIntermittent) == PresetFlags.IsIntermittent);

			if (preset.OperatingMode == OperatingMode.ConstantFlow)
			{
				if (pump.IsAlt)
					preset.FlowRate = int.Parse(loadFields[3], CultureInfo.InvariantCulture) * 10;
				else
					preset.FlowRate = int.Parse(loadFields[3], CultureInfo.InvariantCulture);
			}
			else
			{
				preset.Pressure = int.Parse(loadFields[3], CultureInfo.InvariantCulture) / 10.0;
			}

			// Durations come in minutes and are kept in seconds: 90 becomes 5400.
			preset.TotalDuration = int.Parse(loadFields[4], CultureInfo.InvariantCulture) * 60;

			if (preset.Intermittent)
			{
				preset.CycleOnDuration = int.Parse(loadFields[5], CultureInfo.InvariantCulture) * 60;
				preset.CycleOffDuration = int.Parse(loadFields[6], CultureInfo.InvariantCulture) * 60;
			}
			else
			{
				// Non-intermittent presets get one minute for both cycle values so they stay
				// within a usable range when edited.
				preset.CycleOnDuration = 60;
				preset.CycleOffDuration = 60;
			}

			if (loadFields[7] == "0000-00-00 00:00:00")
			{
				preset.AutomaticStart = false;
			}
			else
			{
				preset.AutomaticStart = true;
				preset.StartTime = DateTime.Parse(loadFields[7], CultureInfo.InvariantCulture);
			}

			return preset;
		}

		public async Task<List<PumpPreset>> GetPresets(PumpIdentifier pump)
		{
			return (List<PumpPreset>)(await ConnectAndPerform(pump, (token) =>
			{
				ThrowIfPumpBusy();

				List<PumpPreset> presets = new List<PumpPreset>();

				// Presets are numbered 1 to 4.
				for (int index = 1; index <= 4; index++)
				{
					token.ThrowIfCancellationRequested();
					presets.Add(GetPreset(pump, index));
				}

				token.ThrowIfCancellationRequested();

				return presets;
			}));
		}

		public async Task EraseHistory(PumpIdentifier pump)
		{
			await ConnectAndPerform(pump, (token) =>
			{
				ThrowIfPumpBusy();

				lock (serialPortLock)
				{
					try
					{
						// Erasing the history can take some time, (Like 5 seconds).  So temporarily set the timeout to something much
						// larger.
						serialPort.ReadTimeout = HISTORY_TIMEOUT;

						WriteLine("log clear all");
						ReadLine();
					}
					finally
					{
						serialPort.ReadTimeout = READ_TIMEOUT;
					}
				}

				return null;
			});
		}

		private void WriteLine(string line)
		{
			// The lock password value is masked in the console trace; the bytes sent to the port
			// are unchanged.
			Console.WriteLine("-> " + (line.StartsWith("set " + LOCK_PASSWORD_KEY + "=") ? "set " + LOCK_PASSWORD_KEY + "=****" : line));
			serialPort.WriteLine(line);
		}

		private string ReadLine()
		{
			string line;

			// Lines starting with "#" are skipped, so every caller sees only real replies; a reply
			// that is always "#"-prefixed would loop until the read times out.
			do 
			{
				line = serialPort.ReadLine();
				// Incoming "lockpw=" replies are masked the same way before logging.
				Console.WriteLine("<- " + (line.StartsWith(LOCK_PASSWORD_KEY + "=") ? LOCK_PASSWORD_KEY + "=****" : line));
			} while(line.StartsWith("#"));

			return line;
		}

		private static readonly char[] commas = new char[] {','};

		/// <summary>
		/// Saves a preset to the attached pump.
		/// </summary>
		/// <param name="pump"></param>
		/// <param name="preset"></param>
		/// <returns></returns>
		public async Task SavePreset(PumpIdentifier pump, PumpPreset preset)
		{
			await ConnectAndPerform(pump, (token) =>
			{
				ThrowIfPumpBusy();

				PresetFlags flags = 0;
				if (preset.Intermittent)
				{
					flags |= PresetFlags.IsIntermittent;
				}

				int rate;
				if (preset.OperatingMode == OperatingMode.ConstantPressure)
				{
					flags |= PresetFlags.ConstantPressure;
					rate = (int)(preset.Pressure * 10);
				}
				else
				{
					flags |= PresetFlags.ConstantFlow;

					if (pump.IsAlt)
						rate = preset.FlowRate/10;
					else
						rate = preset.FlowRate;
				}

				string autoStart;
				if (preset.AutomaticStart)
				{
					// Only the time of day is kept; the date part is fixed so the pump gets a
					// valid full timestamp.
					autoStart = String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}", new DateTime(2015, 1, 1).Add(preset.StartTime.TimeOfDay));
				}
				else
				{
					// The all-zero timestamp means no automatic start, matching the check in
					// GetPreset.
					autoStart = "0000-00-00 00:00:00";
				}

				// Durations are sent in whole minutes, so leftover seconds are dropped; the third
				// field is always 0.
				WriteLine(String.Format(CultureInfo.InvariantCulture, "preset new {0} {1} 0 {2} {3} {4} {5} {6}",
					preset.Index,
					(int)flags,
					rate,
					preset.TotalDuration / 60,
					preset.CycleOnDuration / 60,
					preset.CycleOffDuration / 60,
					autoStart
				));

				ReadLine();

				// "preset new" only stages the values; "preset save" stores them under the index.
				WriteLine(String.Format(CultureInfo.InvariantCulture, "preset save {0}", preset.Index));
				ReadLine();

				return null;
			});
		}

		/// <summary>
		/// Tell the pump to calibrate.
		/// This will puts the pump in calibration state which can be saved or cancled.
		/// </summary>
		/// <param name="control">Pump control settings to calibrate with.</param>
		public async Task StartCalibrate(PumpControl control)
		{
			await Task.Run(() =>
			{
				lock (serialPortLock)
				{
					if (control is ConnectPumpControl)
						SetSettingInt(FLOW_KEY, control.Flow / 10);
					else
						SetSettingInt(FLOW_KEY, control.Flow);

					WriteLine("pump cal start");
					ReadLine();
				}
			});
		}

		public async Task SaveCalibrate()
		{
			await Task.Run(() =>
			{
				lock (serialPortLock)
				{
					WriteLine("pump cal accept");
					ReadLine();
				}
			});
		}

		public async Task CancelCalibrate()
		{
			await Task.Run(() =>
			{
				lock (serialPortLock)
				{
					WriteLine("pump cal cancel");
					ReadLine();
				}
			});
		}

		public async Task SetCalibrate(int offset)
		{
			await Task.Run(() =>
			{
				lock (serialPortLock)
				{
					WriteLine("pump cal factor " + offset);
					ReadLine();
				}
			});
		}

		/// <summary>
		/// Sends firmware to the pump.
		/// </summary>
		/// <param name="pump">Pump to work with.</param>
		/// <param name="progress">Returns progress on the transfer.</param>
		/// <param name="filename">Firmware file to send.</param>
		public async Task UpdateFirmware(PumpIdentifier pump, PumpProgress progress, string filename)
		{
			List<string> firmware = new List<string>();

			using (StreamReader reader = new StreamReader(filename))
			{
				while (reader.Peek() > -1)
				{
					firmware.Add(reader.ReadLine());
				}
			}

			progress.TotalRecords = firmware.Count;
			progress.CurrentRecord = 0;
			progress.IsActive = true;

			await ConnectAndPerform(pump, (token) =>
			{
				DateTime StartTime = DateTime.Now;
				Console.WriteLine("Starting firmware at {0}", StartTime);
				int MaxOutstanding = 0;
				try
				{
					// Ultra/alt needs to erase all the flash first to enable write operations.
					if (pump.IsAlt)
					{
						// Lines read while erasing are discarded until the exact text "erase
						// complete" arrives; each ReadLine can still time out.
						WriteLine("fw erase");
						do
						{
						} while (ReadLine() != "erase complete");
					}

					foreach (string line in firmware)
					{
						//
						// If the task is cancelled, cancel the proces.
						// Note that when CancelAsyncTask is called, the ConnectAndPerform function
						// waits until this process has exited before disconnecting from the pump.
						// Otherwise the firmware operation may still be proceeding asynchronously
						// after this task has exited, and the pump will be disconnected, which
						// can lead to an unusable pump.
						//
						token.ThrowIfCancellationRequested();
						WriteLine("fw w" + line);
						// MaxOutstanding reaches at most 1, which caps how many replies the
						// finally block has to collect.
						if (MaxOutstanding < 1)
						{
							MaxOutstanding++;
						}
						else
						{
							ReadLine();
						}
						progress.CurrentRecord++;
					}
				}
				finally
				{
					// Drains the single reply still owed when the loop ends or throws, so the next
					// command does not read a stale firmware acknowledgement.
					while (MaxOutstanding-- > 0)
					{
						ReadLine();
					}
				}

				// Sent only after every write is acknowledged; the loop below waits for a line
				// containing "REBOOT" and has no limit beyond the port's read timeout.
				WriteLine("fw reboot");
				Console.WriteLine("Finished writing firmware at {0}, elapsed time {1}", DateTime.Now, DateTime.Now - StartTime);
				do
				{
				} while (!ReadLine().Contains("REBOOT"));
				
				return null;
			});
		}
	}
}
