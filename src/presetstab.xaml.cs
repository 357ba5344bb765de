using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Threading.Tasks;

namespace DataTrac {
	/// <summary>
	/// Provides the UI for the Presets tab.
	/// </summary>
	public partial class PresetsTab : UserControl {
		/// <summary>
		/// Pump whose presets are currently shown.
		/// </summary>
		private PumpIdentifier selectedPump;

		/// <summary>
		/// Presets as last read from or saved to the pump.
		/// </summary>
		private List<PumpPreset> pumpPresets;

		/// <summary>
		/// Editable copies of the pump presets shown in the UI.
		/// </summary>
		private List<PumpPreset> presets;

		/// <summary>
		/// Creates an instance of the PresetsTab.
		/// </summary>
		public PresetsTab() {
			InitializeComponent();
		}

		/// <summary>
		/// Selects the specified pump to view data for.
		/// </summary>
		/// <param name="id">Pump to select.</param>
		public async Task SelectPump(PumpIdentifier id) {
			// Stops any pending pump task before the display switches to another pump.
			PocketPumpManager.Instance.CancelAsyncTask();

			// Unselect our old pump to unlock the UI
			if(selectedPump != null) {
				// A canceled load leaves IsLoading set on its pump, so it is cleared here when
				// that pump is left.
				selectedPump.IsLoading = false;
			}

			// Remember our pump and clear display
			selectedPump = id;
			// The display is cleared before the await so the old pump's presets are never shown
			// under the new pump.
			Title.DataContext = null;
			PumpTasks.ItemsSource = null;

			if(id != null) {
				// Set loading and timeout state.
				bool wasCanceled = false;
				id.IsLoading = true;

				// Try to load pump data.
				try {
					// pumpPresets holds the values as read from the pump. The grid edits copies in
					// presets, so the originals serve as the baseline for Cancel until a save
					// replaces them.
					pumpPresets = await PocketPumpManager.Instance.GetPresets(selectedPump);
					Title.DataContext = id;
					// The copies are built in the same order as pumpPresets. Save and Cancel rely
					// on both lists sharing indices.
					presets = new List<PumpPreset>();
					foreach(PumpPreset pp in pumpPresets) {
						pp.IsEdited = false;
						if(id.IsAlt) {
							presets.Add(new ConnectPumpPreset(pp));
						} else {
							presets.Add(new PocketPumpPreset(pp));
						}
					}
					PumpTasks.ItemsSource = presets;

					// Mark presets as unedited
					foreach(PumpPreset pp in pumpPresets) {
						pp.IsEdited = false;
					}
				} catch(PumpBusyException) {
					ErrorDialog.PumpBusy(selectedPump.SerialNumber);
				} catch(ConnectFailedException) {
					ErrorDialog.FailedToConnect(selectedPump.SerialNumber);
				} catch(System.TimeoutException) {
					ErrorDialog.PumpTimedOut(selectedPump.SerialNumber);
				} catch(System.OperationCanceledException) {
					wasCanceled = true;
				} catch(System.Exception e) {
					ErrorDialog.OtherPumpException(selectedPump.SerialNumber, e.Message);
				}

				// We did get our answer, so finish loading
				if(!wasCanceled) {
					id.IsLoading = false;
				}
			}
		}

		/// <summary>
		/// Called when a data source is updated, for mode radio buttons.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event parameters.</param>
		void OnSourceUpdated(object sender, DataTransferEventArgs e) {
			// For a multi-binding the preset is taken from its first child binding, which assumes
			// all parts bind to the same preset.
			BindingExpression binding = BindingOperations.GetBindingExpression((DependencyObject) e.Source, e.Property);
			if(binding == null) {
				// Was a multi-binding
				binding = (BindingExpression) BindingOperations.GetMultiBindingExpression((DependencyObject) e.Source, e.Property).BindingExpressions[0];
			}
			((PumpPreset) binding.DataItem).IsEdited = true;
		}

		/// <summary>
		/// Called when a text box's text changes.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event parameters.</param>
		void OnTextChanged(object sender, System.EventArgs e) {
			BindingExpression binding = BindingOperations.GetBindingExpression((System.Windows.DependencyObject) sender, TextBox.TextProperty);
			if(binding == null) {
				// Was a multi-binding
				binding = (BindingExpression) BindingOperations.GetMultiBindingExpression((System.Windows.DependencyObject) sender, TextBox.TextProperty).BindingExpressions[0];
			}
			((PumpPreset) binding.DataItem).IsEdited = true;
		}

		/// <summary>
		/// Checks if the entire UI fragment starting from the provided parent element is valid
		/// </summary>
		/// <param name="parent">Parent element.</param>
		/// <returns>True if this and any children don't have validation errors.</returns>
		static bool IsValid(DependencyObject parent) {
			// Check the current element.
			if(Validation.GetHasError(parent)) {
				return false;
			}

			// Also check each child
			for(int i = 0, c = VisualTreeHelper.GetChildrenCount(parent); i < c; ++i) {
				if(!IsValid(VisualTreeHelper.GetChild(parent, i))) {
					return false;
				}
			}

			// Everything passed
			return true;
		}

		/// <summary>
		/// Called when a pump preset's save button is clicked.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event parameters.</param>
		async void OnSavePreset(object sender, RoutedEventArgs e) {
			PumpPreset preset = (sender as FrameworkElement).DataContext as PumpPreset;

			// Check for user input validation errors
			if(!IsValid(PumpTasks.ItemContainerGenerator.ContainerFromItem(preset))) {
				ErrorDialog dialog = new ErrorDialog("Invalid Preset", "Please correct the fields highlighted in red.");
				dialog.Owner = Window.GetWindow(this);
				dialog.ShowDialog();
				return;
			}

			ProgressButton button = (ProgressButton) sender;
			button.ShowProgress();
			bool failed = false;
			try {
				await PocketPumpManager.Instance.SavePreset(selectedPump, preset);
				await button.ShowSuccessAsync();

				// To account for limited change, reload the preset instead of just commiting the input presented to us.
				int i = presets.IndexOf(preset);

				// Stop watching for textbox changes
				preset.IsEdited = false;
				preset.TryAgain = false;

				// Reload
				if (selectedPump.IsAlt) {
					// The saved values become the new baseline that Cancel restores.
					pumpPresets[i] = new ConnectPumpPreset(preset);
				} else {
					pumpPresets[i] = new PocketPumpPreset(preset);
				}
				
				// Force DataGrid refresh.
				PumpTasks.Items.Refresh();
			} catch(PumpBusyException) {
				button.CancelProgress();
				preset.TryAgain = true;
				ErrorDialog.PumpBusy(selectedPump.SerialNumber);
			} catch (OperationCanceledException) {
				// Skip dialog if timeout reached.
			} catch(System.Exception) {
				// The flag lets the failure animation be awaited after the catch block, since C#
				// before version 6 does not allow await inside a catch.
				failed = true;
			}
			
			if(failed) {
				await button.ShowFailureAsync();
				preset.TryAgain = true;
			}
		}
		
		/// <summary>
		/// Discards edits by replacing the edited copy with a fresh copy of the baseline at the
		/// same index.
		/// </summary>
		void OnCancelPreset(object sender, RoutedEventArgs e) {
			PumpPreset preset = (sender as FrameworkElement).DataContext as PumpPreset;
			int i = presets.IndexOf(preset);
			// Reload corresponding pump preset, to make sure modifications are not reflected.
			if (selectedPump.IsAlt) {
				presets[i] = new ConnectPumpPreset(pumpPresets[i]);
			} else {
				presets[i] = new PocketPumpPreset(pumpPresets[i]);
			}
			PumpTasks.Items.Refresh();
		}
		

		/// <summary>
		/// Called when a pump preset's copy button is clicked.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event parameters.</param>
		void OnCopyPreset(object sender, RoutedEventArgs e) {
			PumpPreset preset = (sender as FrameworkElement).DataContext as PumpPreset;

			// Determine sending pump type
			string type;
			// Any preset that isn't a PocketPumpPreset is labelled as a Connect Pump.
			if(preset is PocketPumpPreset) {
				type = "Pocket Pump";
			} else {
				type = "Connect Pump";
			}

			// Display a dialog to let the user select pumps to update
			PumpSelectionDialog dialog = new PumpSelectionDialog(selectedPump, PocketPumpManager.Instance.GetCompatiblePumps(preset));
			dialog.Title = "Copy Preset to Other Pumps";
			// Placeholders are out of order: {2} is the type and {1} the serial, giving "Copy
			// preset 3 from Pocket Pump 1234 ...".
			dialog.Instructions = string.Format("Copy preset {0} from {2} {1} by selecting pumps from the list below:", preset.Index, selectedPump.SerialNumber, type);
			dialog.ProgressMessage = string.Format("Copying preset {0} from {2} {1} to the pumps listed below:", preset.Index, selectedPump.SerialNumber, type);
			// Doubled braces keep {0} and {1} as literal placeholders for the dialog to fill with
			// its counts, e.g. "Preset 3 has been copied to {0} of {1} pumps".
			dialog.ProgressDetail = string.Format("Preset {0} has been copied to {{0}} of {{1}} pumps", preset.Index);
			dialog.FailureDetail = string.Format("Ensure that {0}s are powered on, in-range, and stopped (not running or paused), before copying a preset again.", type);
			dialog.Action = delegate(PumpIdentifier pump) {
				// The delegate captures the displayed copy, so any unsaved edits in this row are
				// what gets sent to the other pumps.
				return PocketPumpManager.Instance.SavePreset(pump, preset);
			};
			dialog.Label = "Copy Preset Now";
			dialog.Owner = Window.GetWindow(this);
			dialog.ShowDialog();
		}
	}
}
