/*
 * Drives the pump control tab: choosing a pump starts monitoring it, and events from the shared
 * PocketPumpManager then bind the tab's sections to live control and readout objects. SelectPump
 * clears every section and picks a control type. OnMonitorConnected swaps in the control the
 * manager hands back, and OnMonitorStatus keeps the readouts current on the UI thread. The run,
 * pause, stop, calibrate and plus/minus handlers act on whichever control and pump are current,
 * and a stop builds a summary from the last monitor status. The fields are shared state between
 * the manager callbacks and the button handlers.
 */
using PumpCommon;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace DataTrac
{
    /// <summary>
    /// Interaction logic for ControlTab.xaml
    /// </summary>
    public partial class ControlTab : UserControl
    {
        private PumpIdentifier pump;
        private PumpControl control;
        private PumpMonitor monitor;

        public ControlTab()
        {
            InitializeComponent();

            // Both handlers are attached to the singleton in the constructor, so the manager's
            // status callbacks drive these sections for as long as it raises them.
            PocketPumpManager.Instance.MonitorConnected += new PocketPumpManager.MonitorConnectedEventHandler(OnMonitorConnected);
            PocketPumpManager.Instance.MonitorStatus += new PocketPumpManager.MonitorStatusEventHandler(OnMonitorStatus);
        }

        public async Task SelectPump(PumpIdentifier id)
        {
            // Any monitoring still in flight for an earlier selection is cancelled before the
            // sections are cleared, so stale data cannot be rebound after the switch.
            PocketPumpManager.Instance.CancelAsyncTask();

            this.ControlSection.DataContext = null;
            this.BatterySection.DataContext = null;
            this.ReadoutSection.DataContext = null;
            this.ControlDisplaySection.DataContext = null;
            this.SelectedPump.DataContext = null;

            // The previous pump's busy flag is cleared here, because its own pending call skips
            // that step when it is cancelled.
            if (pump != null)
            {
                pump.IsLoading = false;
            }
            pump = id;

            if (id != null)
            {
                bool wasCanceled = false;
                id.IsLoading = true;

                Console.WriteLine("Select {0}", id);

                // IsAlt picks the control type, and the flow step and summary units later depend
                // on it. This object stays in use only until OnMonitorConnected replaces it.
                if (id.IsAlt)
                {
                    control = new ConnectPumpControl();
                }
                else
                {
                    control = new PocketPumpControl();
                }

                try
                {
                    await PocketPumpManager.Instance.Monitor(id);
                }
                catch (OperationCanceledException)
                {
                    wasCanceled = true;
                }
                catch (ConnectFailedException)
                {
                    ErrorDialog.FailedToConnect(id.SerialNumber);
                }
                catch (TimeoutException)
                {
                    ErrorDialog.PumpTimedOut(id.SerialNumber);
                }
                catch (Exception ex)
                {
                    ErrorDialog.OtherPumpException(id.SerialNumber, ex.Message);
                }

                // A cancelled call leaves IsLoading alone, so it cannot overwrite the flag set by
                // the newer selection that cancelled it.
                if (!wasCanceled)
                {
                    id.IsLoading = false;
                }
            }
        }

        private void OnMonitorConnected(PumpControl control)
        {
            // Invoke blocks the manager's thread until the UI thread has stored the new control,
            // so the status updates that follow see it.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.pump.IsLoading = false;

                this.control = control;

                this.ControlSection.DataContext = control;
                this.SelectedPump.DataContext = this.pump;
            }));
        }

        private void OnMonitorStatus(PumpMonitor monitor)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (monitor.OperatingMode == OperatingMode.Flow)
                {
                    // The volume is minutes of run time times the set flow. For example, 30
                    // minutes at 2000 gives 60000, in the same units as Flow per minute. Pressure
                    // mode has no volume, so it is zeroed.
                    monitor.AccumulatedVolume = (int)(monitor.RunTime.TotalMinutes * control.Flow);
                }
                else
                {
                    monitor.AccumulatedVolume = 0;
                }

                this.monitor = monitor;

                this.BatterySection.DataContext = monitor;

                // Readouts are only rebound while running or paused, so after OnStop clears them,
                // later status updates do not bring them back.
                if (control.RunState != RunState.Stopped)
                {
                    ReadoutSection.DataContext = monitor;
                    ControlDisplaySection.DataContext = control;
                }
            }));
        }

        private async void OnRun(object sender, RoutedEventArgs e)
        {
            // Any binding error anywhere in the tab's visual tree blocks the run. The control is
            // set back to Stopped before the dialog is shown.
            if (!IsValid(this))
            {
                control.RunState = RunState.Stopped;

                Window dlg = new ErrorDialog("Invalid Setting", "Please correct the fields highlighted in red.");
                dlg.Owner = Window.GetWindow(this);
                dlg.ShowDialog();
            }
            else
            {
                try
                {
                    await PocketPumpManager.Instance.StartPump(control);
                }
                catch (Exception ex)
                {
                    ErrorDialog.OtherPumpException(pump.SerialNumber, ex.Message);
                }
            }
        }

        private async void OnPause(object sender, RoutedEventArgs e)
        {
            try
            {
                await PocketPumpManager.Instance.PausePump();
            }
            catch (Exception ex)
            {
                ErrorDialog.OtherPumpException(pump.SerialNumber, ex.Message);
            }
        }

        private async void OnStop(object sender, RoutedEventArgs e)
        {
            try
            {
                await PocketPumpManager.Instance.StopPump();
            }
            catch (Exception ex)
            {
                // No summary is shown for a stop the pump did not take.
                ErrorDialog.OtherPumpException(pump.SerialNumber, ex.Message);
                // The readouts stay bound and no summary is shown when the stop call throws.
                return;
            }

            //Hack
            this.ReadoutSection.DataContext = null;
            this.ControlDisplaySection.DataContext = null;

            // The summary holds label/value pairs in display order. "d" and "t" are the current
            // culture's short date and short time.
            List<KeyValuePair<string, string>> summary = new List<KeyValuePair<string, string>>();

            summary.Add(new KeyValuePair<string, string>("Date:", DateTime.Now.ToString("d")));
            summary.Add(new KeyValuePair<string, string>("Time:", DateTime.Now.ToString("t")));

            if (control.OperatingMode == OperatingMode.Flow)
            {
                // A PocketPumpControl reports whole mL/min. Any other control has Flow divided by
                // 1000 and shown in L/min, so 2500 shows as "2.50 L/min".
                if (control as PocketPumpControl != null)
                {
                    summary.Add(new KeyValuePair<string, string>("Rate:", string.Format("{0:0} mL/min", control.Flow)));
                }
                else
                {
                    summary.Add(new KeyValuePair<string, string>("Rate:", string.Format("{0:0.00} L/min", control.Flow / 1000.0)));
                }
            }
            else
            {
                summary.Add(new KeyValuePair<string, string>("Rate:", string.Format("{0:0.0} inH₂O", control.Pressure)));
            }

            summary.Add(new KeyValuePair<string, string>("Run Time:", monitor.RunTime.ToString()));

            if (control.OperatingMode == OperatingMode.Flow)
            {
                // In the "0,.00" format, the comma before the point divides by 1000, so an
                // accumulated 60000 prints as "60.00 L". The STP figure uses the run's average
                // pressure and temperature.
                summary.Add(new KeyValuePair<string, string>("Volume:", string.Format("{0:0,.00} L", monitor.AccumulatedVolume)));
                summary.Add(new KeyValuePair<string, string>("STP Volume:", string.Format("{0:0,.00} L", VolumeDefaults.ToSTP(monitor.AverageAtmosphericPressure, monitor.AverageTemperature, monitor.AccumulatedVolume))));
            }            
          
            summary.Add(new KeyValuePair<string, string>("Avg. Atmospheric Pressure:", AtmosphericPressureDefaults.Format(monitor.AverageAtmosphericPressure, "{0} {1}")));
            summary.Add(new KeyValuePair<string, string>("Avg. Temperature:", TemperatureDefaults.Format(monitor.AverageTemperature, "{0}{1}")));

            SampleSummaryDialog dlg = new SampleSummaryDialog(Window.GetWindow(this), summary);
            dlg.Show();
        }       

        /// <summary>
        /// Gives the flow step for plus/minus: 1 for a PocketPumpControl and 10 for any other
        /// control.
        /// </summary>
        private int GetFlowIncrement(PumpControl control)
        {
            if (control as PocketPumpControl != null)
            {
                return 1;
            }
            else
            {
                return 10;
            }
        }

        private void OnMinus(object sender, RoutedEventArgs e)
        {
            switch (control.OperatingMode)
            {
                case OperatingMode.Flow:
                    // The value is stepped first and then clamped, so a flow of 3 with step 10 and
                    // MinFlow 5 ends at 5, not -7.
                    control.Flow -= this.GetFlowIncrement(control);
                    if (control.Flow < control.MinFlow)
                    {
                        control.Flow = control.MinFlow;
                    }
                    break;
                case OperatingMode.Pressure:
                    // Rounding to one decimal stops floating-point drift from repeated 0.1 steps,
                    // so 1.0 minus 0.1 stays 0.9 and does not become 0.8999999.
                    control.Pressure = Math.Round(control.Pressure - 0.1, 1);
                    if (control.Pressure < control.MinPressure)
                    {
                        control.Pressure = control.MinPressure;
                    }
                    break;
            }
        }

        private void OnPlus(object sender, RoutedEventArgs e)
        {
            switch (control.OperatingMode)
            {
                case OperatingMode.Flow:
                    control.Flow += this.GetFlowIncrement(control);
                    if (control.Flow > control.MaxFlow)
                    {
                        control.Flow = control.MaxFlow;
                    }
                    break;
                case OperatingMode.Pressure:
                    // This mirrors OnMinus: step up by 0.1, round to one decimal, then clamp to
                    // MaxPressure.
                    control.Pressure = Math.Round(control.Pressure + 0.1, 1);
                    if (control.Pressure > control.MaxPressure)
                    {
                        control.Pressure = control.MaxPressure;
                    }
                    break;
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and returns false at the first element whose bindings
        /// report a validation error. A tree with no errors returns true.
        /// </summary>
        static bool IsValid(DependencyObject parent)
        {
            if (Validation.GetHasError(parent))
                return false;

            // Validate all the bindings on the children
            for (int i = 0; i != VisualTreeHelper.GetChildrenCount(parent); ++i)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (!IsValid(child)) { return false; }
            }

            return true;
        }

        public async void OnCalibrate(object sender, RoutedEventArgs e)
        {
            try
            {
                // Calibration mode is started on the pump before the dialog opens, and the dialog
                // starts from the current flow and a calibration of 0.
                await PocketPumpManager.Instance.StartCalibrate(this.control);

                CalibrateDialog dlg = new CalibrateDialog();
                dlg.Flow = control.Flow;
                dlg.Calibration = 0;
                dlg.Owner = Window.GetWindow(this);
                dlg.ShowDialog();
                // Only an explicit true result saves. False, or a dialog closed without a result,
                // cancels calibration on the pump.
                if (dlg.DialogResult != null)
                {
                    if (dlg.DialogResult.Value)
                    {
                        await PocketPumpManager.Instance.SaveCalibrate();
                    }
                    else
                    {
                        await PocketPumpManager.Instance.CancelCalibrate();
                    }
                }
                else
                {
                    await PocketPumpManager.Instance.CancelCalibrate();
                }
            }
            catch (Exception ex)
            {
                ErrorDialog.OtherPumpException(pump.SerialNumber, ex.Message);
            }
        }
    }
}
