/*
 * Drives the Control tab's session through PocketPumpManager.Instance: Monitor is started for a
 * pump, the MonitorConnected event hands back a PumpControl, and each status raised by
 * MonitorStatus is queued for the test to read. Start, pause, stop and calibration calls go
 * through the manager while the monitor task is running, and the pump's own state, settings and
 * log are checked afterwards. The handlers are attached in the constructor and detached in
 * Dispose, which also cancels the session and returns the pump's run state, flow and pressure to
 * what they were.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using PumpStation;
using Xunit;

namespace DataTrac.Tests
{
    /// <summary>
    /// The Control tab's jobs: Monitor runs as the tab runs it, and the tab's calls act on its link.
    /// </summary>
    [Collection("Pumps")]
    public class ControlTests : IDisposable
    {
        /// <summary>
        /// Upper bound on every wait here: for the connection, for the next status and for the
        /// monitor task to finish.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly PumpFixture fixture;
        /// <summary>
        /// Statuses may arrive on another thread, so they go into a blocking collection that the
        /// test takes from with a timeout.
        /// </summary>
        private readonly BlockingCollection<PumpMonitor> statuses = new BlockingCollection<PumpMonitor>();
        /// <summary>
        /// Completed by the first MonitorConnected; TrySetResult ignores any later event instead of
        /// throwing.
        /// </summary>
        private readonly TaskCompletionSource<PumpControl> connected = new TaskCompletionSource<PumpControl>();
        private Task monitor;
        private Pump pump;
        private string flow, pressure;

        public ControlTests(PumpFixture fixture)
        {
            this.fixture = fixture;
            // The handlers sit on a singleton, so Dispose must remove them; otherwise later test
            // classes would keep feeding this instance's collections.
            PocketPumpManager.Instance.MonitorConnected += OnConnected;
            PocketPumpManager.Instance.MonitorStatus += statuses.Add;
        }

        private void OnConnected(PumpControl control)
        {
            connected.TrySetResult(control);
        }

        /// <summary>Selects the pump as the tab does and returns the control it is handed.</summary>
        private PumpControl Select(int serial)
        {
            pump = fixture.Pump(serial);
            // Flow and pressure are saved before Monitor runs, so Dispose can send them back
            // afterwards.
            flow = pump.Settings["flow"];
            pressure = pump.Settings["pressure"];
            monitor = PocketPumpManager.Instance.Monitor(fixture.Identify(pump));
            // The connection must win the race: if the monitor task ends first or Wait runs out,
            // the assertion fails instead of blocking forever on Result.
            Assert.Same(connected.Task, Task.WhenAny(connected.Task, monitor, Task.Delay(Wait)).Result);
            return connected.Task.Result;
        }

        private PumpMonitor StatusAfter(TimeSpan runTime)
        {
            PumpMonitor status;
            // Skips statuses with a shorter run time; each TryTake waits up to Wait for the next
            // one, and a gap that long ends in TimeoutException.
            while (statuses.TryTake(out status, Wait))
            {
                if (status.RunTime >= runTime)
                {
                    return status;
                }
            }
            throw new TimeoutException("no status");
        }

        public void Dispose()
        {
            // Ends the session as ControlTab.SelectPump does, then puts the pump back as found.
            PocketPumpManager.Instance.CancelAsyncTask();
            PocketPumpManager.Instance.MonitorConnected -= OnConnected;
            PocketPumpManager.Instance.MonitorStatus -= statuses.Add;
            // When Select was never called, no pump was changed, so nothing needs restoring.
            if (pump == null)
            {
                return;
            }
            // Waits at most Wait for the monitor to finish and ignores how it ended, including the
            // timeout that one test expects.
            Task.WhenAny(monitor, Task.Delay(Wait)).Wait();
            // The pump must answer again before the restoring commands, since one test takes it
            // out of range.
            pump.InRange = true;
            // A calibrating pump needs a calibration cancel; any other state is ended with a stop.
            pump.Command(pump.State == Pump.Calibrating ? "pump cal cancel" : "pump stop");
            pump.Command("set flow=" + flow);
            pump.Command("set pressure=" + pressure);
        }

        [Theory]
        [InlineData(100101, OperatingMode.Flow, 150, 0.0, "flow", "150", 0.8)]
        [InlineData(400301, OperatingMode.Flow, 2500, 0.0, "flow", "250", 5.5)]
        [InlineData(100102, OperatingMode.Pressure, 0, 4.5, "pressure", "45", 4.5)]
        public async Task MonitorHandsOverAndRunPauseStopMoveThePump(int serial, OperatingMode mode, int setFlow, double setPressure, string key, string sent, double inlet)
        {
            PumpControl control = Select(serial);

            // A Connect pump stores flow in tens, so the control shows ten times the setting;
            // pressure is stored in tenths, so "45" reads as 4.5.
            int pumpFlow = int.Parse(pump.Settings["flow"]) * (pump.IsConnect ? 10 : 1);
            Assert.Equal(pumpFlow, control.Flow);
            Assert.Equal(int.Parse(pump.Settings["pressure"]) / 10.0, control.Pressure);
            Assert.Equal(pump.ConstantPressure ? OperatingMode.ConstantPressure : OperatingMode.ConstantFlow, control.OperatingMode);
            Assert.Equal(RunState.Idle, control.RunState);

            control.OperatingMode = mode;
            if (mode == OperatingMode.Flow)
            {
                control.Flow = setFlow;
            }
            else
            {
                control.Pressure = setPressure;
            }
            await PocketPumpManager.Instance.StartPump(control);
            Assert.Equal(Pump.Running, pump.State);
            Assert.Equal(mode == OperatingMode.Pressure, pump.ConstantPressure);
            // Values sent to the pump: flow 150 stays "150", Connect flow 2500 becomes "250", and
            // pressure 4.5 becomes "45".
            Assert.Equal(sent, pump.Settings[key]);

            PumpMonitor status = StatusAfter(TimeSpan.FromSeconds(1));
            Assert.Equal(mode, status.OperatingMode);
            // The status flow is the set flow cut down to a multiple of ten by integer division,
            // e.g. 2500 / 10 * 10 = 2500.
            Assert.Equal(control.Flow / 10 * 10, status.Flow);
            Assert.True(status.Duration >= status.RunTime);
            // Inlet pressure varies by row; temperature 23.5, atmospheric pressure 29.92 and
            // battery 85 are fixed readings these pumps are expected to report.
            Assert.Equal(inlet, status.CurrentInletPressure);
            Assert.Equal(inlet, status.AverageInletPressure);
            Assert.Equal(23.5, status.AverageTemperature);
            Assert.Equal(29.92, status.AverageAtmosphericPressure);
            Assert.Equal(85, status.BatteryPercent);

            await PocketPumpManager.Instance.PausePump();
            Assert.Equal(Pump.Paused, pump.State);
            await PocketPumpManager.Instance.StopPump();
            Assert.Equal(Pump.Idle, pump.State);
            // A stop through the manager must leave ManualStop as the last log record.
            Assert.Equal(Pump.ManualStop, pump.Log.Last().Type);
        }

        /// <summary>
        /// Each row puts the pump into a state before Monitor connects: the control must take over
        /// a running or paused run, while a calibration left running is cancelled and leaves the
        /// pump Idle.
        /// </summary>
        [Theory]
        [InlineData(new[] { "pump start pressure" }, RunState.Running, OperatingMode.ConstantPressure, Pump.Running)]
        [InlineData(new[] { "pump start", "pump pause" }, RunState.Paused, OperatingMode.ConstantFlow, Pump.Paused)]
        [InlineData(new[] { "pump cal start" }, RunState.Idle, OperatingMode.ConstantFlow, Pump.Idle)]
        public void MonitorTakesOverTheRunAndCancelsALeftCalibration(string[] commands, RunState state, OperatingMode mode, int pumpState)
        {
            foreach (string command in commands)
            {
                fixture.Pump(100101).Command(command);
            }

            PumpControl control = Select(100101);

            Assert.Equal(state, control.RunState);
            Assert.Equal(mode, control.OperatingMode);
            Assert.Equal(pumpState, pump.State);
        }

        [Theory]
        [InlineData(100102, 300, "300", true)]
        [InlineData(400301, 3000, "300", false)]
        public async Task CalibrationStartFactorAndCloseReachThePump(int serial, int setFlow, string sent, bool save)
        {
            PumpControl control = Select(serial);
            // The offset is kept so the cancel row can check it is unchanged.
            int offset = pump.CalibrationOffset;
            control.Flow = setFlow;

            await PocketPumpManager.Instance.StartCalibrate(control);
            Assert.Equal(Pump.Calibrating, pump.State);
            // On the Connect pump, 3000 is sent as "300", the same tens scaling used for flow.
            Assert.Equal(sent, pump.Settings["flow"]);

            // Two factor steps are sent; only the last one counts, since a saved calibration ends
            // with offset -2.
            await PocketPumpManager.Instance.SetCalibrate(-1);
            await PocketPumpManager.Instance.SetCalibrate(-2);
            await (save ? PocketPumpManager.Instance.SaveCalibrate() : PocketPumpManager.Instance.CancelCalibrate());

            Assert.Equal(Pump.Idle, pump.State);
            LogRecord last = pump.Log.Last();
            Assert.Equal(save ? Pump.CalibrationAccepted : Pump.CalibrationCancelled, last.Type);
            // The closing record's Volume holds -2000 cast to an unsigned value, from the last
            // factor of -2.
            Assert.Equal(unchecked((uint)-2000), last.Volume);
            Assert.Equal(save ? -2 : offset, pump.CalibrationOffset);
        }

        [Fact]
        public async Task MonitorEndsWhenThePumpStopsAnswering()
        {
            Select(100102);
            // Once the pump stops answering, the monitor task must end with TimeoutException
            // rather than hang.
            pump.InRange = false;

            await Assert.ThrowsAsync<TimeoutException>(() => monitor);
        }

        /// <summary>
        /// Values are set in the other mode first, so the mode switch is what checks them.
        /// </summary>
        [Theory]
        [InlineData(false, OperatingMode.Flow, 4, 20.1, true, false)]
        [InlineData(false, OperatingMode.Pressure, 501, 0.9, false, true)]
        [InlineData(true, OperatingMode.Flow, 5001, 0.9, true, false)]
        [InlineData(true, OperatingMode.Pressure, 5000, 20.1, false, true)]
        public void FlowAndPressureRules(bool connect, OperatingMode mode, int flow, double pressure, bool flowError, bool pressureError)
        {
            // Per the rows, only the field of the active mode is checked: flow 4 (Pocket) or 5001
            // (Connect) fails in flow mode, and pressure 0.9 or 20.1 fails in pressure mode, while
            // the other field's bad value raises no error.
            PumpControl control = connect ? (PumpControl)new ConnectPumpControl() : new PocketPumpControl();
            control.OperatingMode = mode == OperatingMode.Flow ? OperatingMode.Pressure : OperatingMode.Flow;
            control.Flow = flow;
            control.Pressure = pressure;

            control.OperatingMode = mode;

            Assert.Equal(flowError, control.GetErrors("Flow") != null);
            Assert.Equal(pressureError, control.GetErrors("Pressure") != null);

            // MaxFlow and MinPressure must themselves be valid, which makes both bounds inclusive,
            // and HasErrors false shows that the earlier errors are cleared.
            control.Flow = control.MaxFlow;
            control.Pressure = control.MinPressure;
            Assert.False(control.HasErrors);
        }
    }
}
