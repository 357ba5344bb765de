/*
 * Drives a WPF tab that loads one pump's information and settings. It lets the user edit, save,
 * revert or copy those settings to other pumps, set the pump clock, erase its history and update
 * its firmware. SelectPump is the entry point: it fetches info and settings through
 * PocketPumpManager.Instance, binds GridInfo to the info, and binds GridSettings to an editable
 * copy while keeping the fetched settings in originalSettings. The button handlers act on
 * selectedPump, so a pump must be selected first, and several of them call SelectPump again
 * afterwards to reload what is shown. Binding handlers set IsEdited on the bound copy, and Cancel
 * discards edits by binding a fresh copy of originalSettings.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Threading.Tasks;

namespace DataTrac
{
    /// <summary>
    /// Interaction logic for ConfigurePumpsTab.xaml
    /// </summary>
    public partial class ConfigurePumpsTab : UserControl
    {
        /// <summary>
        /// Baseline settings as last read from or saved to the pump; the grid is always bound to a
        /// separate copy made from it, so edits in the grid leave it unchanged until a save
        /// succeeds.
        /// </summary>
        private PocketPumpSettings originalSettings;
        /// <summary>
        /// The pump that every handler acts on; it stays null until SelectPump is given a pump, and
        /// the handlers assume it is set.
        /// </summary>
        private PumpIdentifier selectedPump;

        public ConfigurePumpsTab()
        {
            this.InitializeComponent();

            // Items are removed from index 9 down to 5 so that each removal leaves the lower
            // indices unshifted; going upward would skip items.
            for (int i = 9; i >= 5; i--)
            {
                PasswordDigit1.Items.RemoveAt(i);
                PasswordDigit2.Items.RemoveAt(i);
                PasswordDigit3.Items.RemoveAt(i);
                PasswordDigit4.Items.RemoveAt(i);
            }
            // With the upper items gone, removing index 0 leaves only the items that started at
            // indices 1 to 4; a ten-item list 0 to 9 ends as the former 1, 2, 3, 4.
            PasswordDigit1.Items.RemoveAt(0);
            PasswordDigit2.Items.RemoveAt(0);
            PasswordDigit3.Items.RemoveAt(0);
            PasswordDigit4.Items.RemoveAt(0);

            // Both combo boxes are refilled with exactly two choices, replacing whatever items
            // they held before.
            DimTime.Items.Clear();
            DimTime.Items.Add("On");
            DimTime.Items.Add("Off");
            LockTime.Items.Clear();
            LockTime.Items.Add("On");
            LockTime.Items.Add("Off");
        }

        /// <summary>
        /// Selects a pump
        /// </summary>
        /// <param name="id">The identifier of the pump to select.</param>
        public async Task SelectPump(PumpIdentifier id)
        {
            // Stops any task the manager is running before switching pumps, so a load for the
            // previous pump does not go on alongside this one.
            PocketPumpManager.Instance.CancelAsyncTask();
            // A load that ends as cancelled skips clearing its own IsLoading flag, so the previous
            // pump's flag is cleared here instead.
            if (selectedPump != null)
                selectedPump.IsLoading = false;
            selectedPump = id;
            // Both grids are unbound during the load, so no values from the previous pump stay
            // visible or editable; with a null id they stay empty.
            GridInfo.DataContext = null;
            GridSettings.DataContext = null;
            VolumeUnitsTextblock.DataContext = selectedPump;
            if (id != null)
            {
                bool wasCanceled = false;

                id.IsLoading = true;
                try
                {
                    VolumeUnitsTextblock.DataContext = selectedPump;
                    // Info is fetched before settings, and neither grid is bound until both calls
                    // succeed; a failure in either leaves both grids empty and shows one error
                    // dialog.
                    PumpInfo info = await PocketPumpManager.Instance.GetPumpInfo(selectedPump);
                    originalSettings = await PocketPumpManager.Instance.GetSettings(selectedPump);
                    GridInfo.DataContext = info;
                    // The grid edits a copy so originalSettings stays intact for OnCancel; the
                    // flags are cleared after binding so the new copy starts unedited with no
                    // retry pending.
                    PocketPumpSettings settings = new PocketPumpSettings(originalSettings);
                    GridSettings.DataContext = settings;
                    settings.IsEdited = false;
                    settings.TryAgain = false;
                }
                catch (PumpBusyException)
                {
                    ErrorDialog.PumpBusy(id.SerialNumber);
                }
                catch (ConnectFailedException)
                {
                    ErrorDialog.FailedToConnect(id.SerialNumber);
                }
                catch (TimeoutException)
                {
                    ErrorDialog.PumpTimedOut(id.SerialNumber);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation means a later SelectPump call has taken over, and that call
                    // clears this pump's IsLoading flag itself.
                    wasCanceled = true;
                }
                catch (Exception e)
                {
                    ErrorDialog.OtherPumpException(id.SerialNumber, e.Message);
                }
                if (!wasCanceled)
                    id.IsLoading = false;
            }
        }

        /// <summary>
        /// Event handler for clicking on the update date and time button.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private async void OnUpdateDateAndTime(object sender, RoutedEventArgs e)
        {
            UpdateDateAndTime.ShowProgress();
            // A successful SetClock returns early with the success state; cancellation is
            // swallowed without a dialog and, like the errors, falls through to CancelProgress.
            try
            {
                await PocketPumpManager.Instance.SetClock(selectedPump);
                UpdateDateAndTime.ShowSuccess();
                return;
            }
            catch (PumpBusyException)
            {
                ErrorDialog.PumpBusy(selectedPump.SerialNumber);
            }
            catch (ConnectFailedException)
            {
                ErrorDialog.FailedToConnect(selectedPump.SerialNumber);
            }
            catch (TimeoutException)
            {
                ErrorDialog.PumpTimedOut(selectedPump.SerialNumber);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ErrorDialog.OtherPumpException(selectedPump.SerialNumber, ex.Message);
            }
            // Reached only when setting the clock failed or was cancelled.
            UpdateDateAndTime.CancelProgress();
        }

        /// <summary>
        /// Uploads firmware to selectedPump while a modal ProgressDialog is shown, and returns
        /// false if the upload faulted or was cancelled, otherwise true.
        /// </summary>
        private async Task<bool> UpdateFirmware()
        {
            string file;
            // The firmware file is chosen by pump kind; IsAlt pumps get the cp- file and the
            // others the pp- file.
            if (selectedPump.IsAlt)
            {
                file = "cp-firmware.srec";
            }
            else
            {
                file = "pp-firmware.srec";
            }

            PumpProgress progress = new PumpProgress();
            // The upload is started before the dialog exists, so it runs while the dialog is being
            // set up.
            Task t = PocketPumpManager.Instance.UpdateFirmware(selectedPump, progress, file);

            ProgressDialog pd = new ProgressDialog();
            pd.Progress = progress;
            pd.CanCancel = false;
            pd.Owner = Window.GetWindow(this);
            // The continuation writes success, and it is read only after awaiting t2, so the read
            // always follows the write.
            bool success = true;

            // Runs whether the upload succeeded or faulted, off the UI thread, so every dialog
            // action is marshalled through Dispatcher.Invoke; on success it only sets
            // progress.IsDone.
            Task t2 = t.ContinueWith((task) =>
            {
                if (task.IsFaulted)
                {
                    success = false;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        pd.CanCancel = true;
                        pd.Close();
                    }));
                    // Each inner exception is reported with its own dialog, shown one after
                    // another; a cancelled upload shows none but still makes the method return
                    // false.
                    foreach (Exception e in task.Exception.InnerExceptions)
                    {
                        if (e is ConnectFailedException)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                ErrorDialog.FailedToConnect(selectedPump.SerialNumber);
                            }));
                        }
                        else if (e is PumpBusyException)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                ErrorDialog.PumpBusy(selectedPump.SerialNumber);
                            }));
                        }
                        else if (e is OperationCanceledException)
                        {
                        }
                        else if (e is TimeoutException)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                ErrorDialog.PumpTimedOut(selectedPump.SerialNumber);
                            }));
                        }
                        else
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                ErrorDialog.OtherPumpException(selectedPump.SerialNumber, e.Message);
                            }));
                        }
                    }
                }
                else
                    progress.IsDone = true;
            });
            // ShowDialog blocks here in a nested message loop, which still processes the
            // Dispatcher.Invoke calls made by the continuation.
            pd.ShowDialog();
            try
            {
                // t2 is the continuation, which completes normally even when the upload faulted,
                // so the outcome comes from success rather than from this await.
                await t2;
                return success;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        private async void OnUpdateFirmware(object sender, RoutedEventArgs e)
        {
            PumpInfo info = GridInfo.DataContext as PumpInfo;
            // The newest version comes from the application settings, picked by the same IsAlt
            // split as the firmware file.
            string latestFirmware = selectedPump.IsAlt ? Properties.Settings.Default.CPFirmwareVersion : Properties.Settings.Default.PPFirmwareVersion;
            // A negative result offers an upgrade, zero offers a reinstall, and a positive result
            // (the pump is newer than the stored version) only reports the version and returns.
            int result = PocketPumpManager.CompareVersions(info.FirmwareVersion, latestFirmware);
            
            if (result < 0)
            {
                Window w = new ConfirmationDialog("Update Firmware?",
                    string.Format("The pump is currently running version {0}. Would you like to update to version {1}?", info.FirmwareVersion, latestFirmware),
                    "Update",
                    "Cancel",
                    true);
                w.Owner = Window.GetWindow(this);
                if (w.ShowDialog() != true)
                    return;
            }
            else if (result == 0)
            {
                Window w = new ConfirmationDialog("Firmware Up to Date",
                    string.Format("The pump is currently running version {0}. Would you like to reinstall the firmware?", info.FirmwareVersion),
                    "Reinstall",
                    "Cancel",
                    false);
                w.Owner = Window.GetWindow(this);
                if (w.ShowDialog() != true)
                    return;
            }
            else
            {
                Window w = new ErrorDialog("Firmware Up to Date", string.Format("The pump is currently running version {0}.",
                    info.FirmwareVersion));
                w.Owner = Window.GetWindow(this);
                w.ShowDialog();
                return;
            }  
            // The boolean result is not checked; the pump is reselected in every case so the
            // displayed version and settings are reloaded.
            await UpdateFirmware();
            await SelectPump(selectedPump);
        }

        private void OnUpdateScreens(object sender, RoutedEventArgs e)
        {
        }

        private async void OnEraseHistory(object sender, RoutedEventArgs e)
        {
            EraseHistoryButton.ShowProgress();
            try
            {
                await PocketPumpManager.Instance.EraseHistory(selectedPump);
                // The pump is reselected to reload its info; SelectPump handles its own errors and
                // returns normally, so the success state still shows if that reload fails.
                await SelectPump(selectedPump);
                EraseHistoryButton.ShowSuccess();
                return;
            }
            catch (PumpBusyException)
            {
                ErrorDialog.PumpBusy(selectedPump.SerialNumber);
            }
            catch (ConnectFailedException)
            {
                ErrorDialog.FailedToConnect(selectedPump.SerialNumber);
            }
            catch (TimeoutException)
            {
                ErrorDialog.PumpTimedOut(selectedPump.SerialNumber);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ErrorDialog.OtherPumpException(selectedPump.SerialNumber, ex.Message);
            }
            // Reached only when erasing failed or was cancelled.
            EraseHistoryButton.CancelProgress();
        }

        /// <summary>
        /// Walks the visual tree depth-first from parent and returns false at the first element
        /// whose bindings report a validation error, or true once every descendant has been
        /// checked.
        /// </summary>
        private static bool IsValid(DependencyObject parent)
        {
            // Validate all the bindings on the parent
            if (Validation.GetHasError(parent))
            {
                return false;
            }

            // Validate all the bindings on the children
            for (int i = 0; i != VisualTreeHelper.GetChildrenCount(parent); ++i)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (!IsValid(child)) { return false; }
            }

            return true;
        }

        private async void OnSavePumpSettings(object sender, RoutedEventArgs e)
        {
            if (!IsValid(this))
            {
                Window w = new ErrorDialog("Invalid Settings", "Please correct the fields highlighted in red.");
                w.Owner = Window.GetWindow(this);
                w.ShowDialog();
                return;
            }
            // Validation runs before any progress is shown, so invalid fields never reach the
            // pump.
            SavePumpSettings.ShowProgress();
            var settings = GridSettings.DataContext as PocketPumpSettings;
            // Set only by the generic catch, so the failure animation can be awaited after the
            // catch blocks.
            bool failed = false;
            try
            {
                await PocketPumpManager.Instance.SaveSettings(selectedPump, settings);
                await SavePumpSettings.ShowSuccessAsync();
                SavePumpSettings.Text = "Save Settings to Pump";
                settings.IsEdited = false;
                settings.TryAgain = false;
                // A copy of the saved values becomes the new baseline, so a later Cancel restores
                // what was saved and further edits do not change it.
                originalSettings = new PocketPumpSettings(settings);
            }
            catch (PumpBusyException)
            {
                // A busy pump clears the progress state, marks the settings for retry and shows
                // the busy dialog.
                SavePumpSettings.CancelProgress();
                settings.TryAgain = true;
                ErrorDialog.PumpBusy(selectedPump.SerialNumber);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // Any other error, including timeouts and connection failures, shows no dialog,
                // only the button's failure state and the retry flag below.
                failed = true;
            }
            if (failed == true)
            {
                await SavePumpSettings.ShowFailureAsync();
                settings.TryAgain = true;
            }
        }

        /// <summary>
        /// Fires when a binding pushes a value to its source; only bindings whose data item is a
        /// PocketPumpSettings mark edits, so GridInfo bindings are ignored.
        /// </summary>
        private void OnSourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            DependencyObject target = e.Source as DependencyObject;
            var expression = BindingOperations.GetBindingExpression(target, e.Property);
            var data = expression.DataItem as PocketPumpSettings;
            if (data != null)
                data.IsEdited = true;
        }

        /// <summary>
        /// Marks the settings edited as soon as a bound text box changes, regardless of when its
        /// binding updates the source.
        /// </summary>
        private void OnTextChanged(object sender, EventArgs e)
        {
            var target = sender as TextBox;
            var expression = BindingOperations.GetBindingExpression(target, TextBox.TextProperty);
            var data = expression.DataItem as PocketPumpSettings;
            if (data != null)
                data.IsEdited = true;

        }

        /// <summary>
        /// Discards edits by binding a fresh copy of the baseline; TryAgain on the discarded object
        /// is left as it was.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            var settings = new PocketPumpSettings(originalSettings);
            GridSettings.DataContext = settings;
            settings.IsEdited = false;
        }

        /// <summary>
        /// Event handler for the "Copy settings to other pumps" button.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnCopySettingsToOtherPumps(object sender, RoutedEventArgs e)
        {
            // The label names the pump kind in the dialog texts, using the same IsAlt split as the
            // firmware handlers.
            string pumpType = selectedPump.IsAlt ? "Connect Pump" : "Pocket Pump";
            // Candidates come from GetCompatiblePumps for the selected pump, and ProgressDetail is
            // passed with its two placeholders unfilled. Action reads GridSettings.DataContext at
            // each call, so it sends the settings currently shown in the grid, saved or not.
            PumpSelectionDialog dialog = new PumpSelectionDialog(selectedPump, PocketPumpManager.Instance.GetCompatiblePumps(selectedPump)) {
                Title = "Copy Settings to Other Pumps",
                Instructions = string.Format("Apply the pump settings from {1} {0} by selecting pumps from the list below:", selectedPump.SerialNumber, pumpType),
                ProgressMessage = string.Format("Copying pump settings from {1} {0} to the pumps listed below:", selectedPump.SerialNumber, pumpType),
                ProgressDetail = "Settings have been copied to {0} of {1} pumps",
                FailureDetail = string.Format("Ensure that {0}s are powered on, in-range, and stopped (not running or paused), before copying settings again.", pumpType),
                Action = (pump) => PocketPumpManager.Instance.SaveSettings(pump, GridSettings.DataContext as PocketPumpSettings),
                Label = "Copy Settings Now",
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
        }
    }
}
