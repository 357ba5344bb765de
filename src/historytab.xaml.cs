using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DataTrac {
	/// <summary>
	/// Provides the UI for the History tab.
	/// </summary>
	public partial class HistoryTab : UserControl {
		/// <summary>
		/// Creates an instance of the HistoryTab.
		/// </summary>
		public HistoryTab() {
			InitializeComponent();

			// Used to show pump download progress
			DownloadProgress.DataContext = new PumpProgress();
		}

		/// <summary>
		/// Selects the data from the last pump to have its data loaded.
		/// </summary>
		public void SelectSavedEvents() {
			// Cancels whatever pump operation is running before the grid is pointed at saved data,
			// so a download for another pump doesn't keep running behind this view.
			PocketPumpManager.Instance.CancelAsyncTask();

			// There's always data in this instance, so it's the second overload
			DataGridSamples.ItemsSource = HistoryManager.Instance.GetAllSummaries();

			// Ensure the list is sorted by date
			SampleStartColumn.SortDirection = ListSortDirection.Descending;

			// Update our label
			ViewingLabel.Text = "Saved Events";

			// And select the first one
			if(DataGridSamples.Items.Count > 0) {
				DataGridSamples.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Handles a sample being selected.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event parameters.</param>
		void OnSampleSelectionChanged(object sender, SelectionChangedEventArgs e) {
			// Clear bindings for performance
			DataContext = null;
			// The graph is cleared along with the DataContext. If LoadSample returns null, both
			// stay empty rather than showing the previous sample.
			ThatGraph.Sample = null;

			// Check for a the sample we want
			if(e.AddedItems.Count > 0) {
				// Try to load the sample
				HistorySummary summary = e.AddedItems[0] as HistorySummary;
				HistorySample loaded = HistoryManager.Instance.LoadSample(summary);
				if(loaded != null) {
					// Set as our display data
					DataContext = loaded;
					ThatGraph.Sample = loaded;
				}
			}
		}

		/// <summary>
		/// Causes UI elements connected to units to update.
		/// </summary>
		public void UpdateUnits() {
			// Force history event table to refresh.
			HistorySample selected = DataContext as HistorySample;
			// Assigning the same object again would not make WPF re-evaluate the bindings. Going
			// through null first forces every bound value and the graph to redraw in the new
			// units.
			DataContext = null;
			ThatGraph.Sample = null;
			DataContext = selected;
			ThatGraph.Sample = selected;
		}

		/// <summary>
		/// Selects the specified pump to view data for
		/// </summary>
		/// <param name="id">Pump to select.</param>
		public async Task SelectPump(PumpIdentifier id) {
			PocketPumpManager.Instance.CancelAsyncTask();

			// Make sure there's no clutter
			ViewingLabel.Text = string.Empty;

			// A null pump only clears the label and leaves the grid as it was.
			if(id != null) {
				DataGridSamples.ItemsSource = HistoryManager.Instance.GetPumpSummaries(id.SerialNumber);

				// Ensure the list is sorted by date
				SampleStartColumn.SortDirection = ListSortDirection.Descending;

				// Update our label
				ViewingLabel.Text = string.Format("Events from Pump {0}", id.SerialNumber);

				// And select the first one
				if(DataGridSamples.Items.Count > 0) {
					DataGridSamples.SelectedIndex = 0;
				}

				// Cached summaries are shown first. The download below then adds any records newer
				// than the last one stored for this pump.
				bool wasCanceled = false;
				id.IsLoading = true;

				List<HistoryRecord> records = new List<HistoryRecord>();
				PumpProgress progress = new PumpProgress();
				DownloadProgress.DataContext = progress;
				bool reloadRecords = false;
				try {
					// Records are added to the list as they arrive, so after an exception it can
					// still hold a partial download.
					await PocketPumpManager.Instance.LoadHistory(id, HistoryManager.Instance.LastRecordForPump(id.SerialNumber, id.IsAlt), progress, records);
					reloadRecords = true;
				} catch(PumpBusyException) {
					ErrorDialog.PumpBusy(id.SerialNumber);
				} catch(ConnectFailedException) {
					ErrorDialog.FailedToConnect(id.SerialNumber);
				} catch(System.TimeoutException) {
					ErrorDialog.PumpTimedOut(id.SerialNumber);
				} catch(System.OperationCanceledException) {
					wasCanceled = true;
				} catch(System.Exception e) {
					ErrorDialog.OtherPumpException(id.SerialNumber, e.Message);
				}

				// Save for later use
				HistoryManager.Instance.AddRecords(id.SerialNumber, records, reloadRecords, id.IsAlt);
				progress.IsActive = false;

				// We did get our answer, so finish loading
				if(!wasCanceled) {
					id.IsLoading = false;
				}

				// And update the history list if we got new records
				if(reloadRecords) {
					List<HistorySummary> summaries = HistoryManager.Instance.GetPumpSummaries(id.SerialNumber);

					// Check if the backup would update the list
					if(summaries.Count != DataGridSamples.Items.Count) {
						DataGridSamples.ItemsSource = summaries;

						// Ensure the list is sorted by date
						SampleStartColumn.SortDirection = ListSortDirection.Descending;

						// And select the first one
						if(DataGridSamples.Items.Count > 0) {
							DataGridSamples.SelectedIndex = 0;
						}
					}
				}
			}
		}

		/// <summary>
		/// Called when the export data button is clicked.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event parameters.</param>
		public void OnExportData(object sender, RoutedEventArgs e) {
			// Get our sample
			HistorySample sample = DataContext as HistorySample;

			// Prompt with save dialog
			SaveFileDialog dialog = new SaveFileDialog();
			string name = sample.Summary.IsConnectPump ? "Connect Pump" : "Pocket Pump";
			// The start time is written as year, month, day, hour and minute digits with no
			// separators, so names differ only to the minute.
			dialog.FileName = string.Format("{0} {1} Sample {2:yyyyMMddHHmm}", name, sample.Summary.PumpSerialNumber, sample.Summary.StartTime);
			dialog.DefaultExt = ".csv";
			dialog.Filter = "Comma Separated Value Documents (.csv)|*.csv";

			// Process save file dialog box results
			if(dialog.ShowDialog() == true) {
				// Every export exception gets the same generic message, and its details are
				// discarded.
				try {
					// Save the file
					HistoryManager.Instance.ExportSample(sample, dialog.FileName);
				} catch (System.Exception) {
					ErrorDialog box = new ErrorDialog("Error", "An error occurred exporting the data");
					box.ShowDialog();
				}
			}
		}

		/// <summary>
		/// Called when the save sample sheet button is clicked.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event parameters.</param>
		public void OnSaveSampleSheet(object sender, RoutedEventArgs e) {
			// Get our sample
			HistorySample sample = DataContext as HistorySample;

			// Prompt with save dialog
			SaveFileDialog dialog = new SaveFileDialog();
			string name = sample.Summary.IsConnectPump ? "Connect Pump" : "Pocket Pump";
			dialog.FileName = string.Format("{0} {1} Sample Summary {2:yyyyMMddHHmm}", name, sample.Summary.PumpSerialNumber, sample.Summary.StartTime);
			dialog.DefaultExt = ".csv";
			dialog.Filter = "Comma Separated Value Documents (.csv)|*.csv";

			// Process save file dialog box results
			if(dialog.ShowDialog() == true) {
				try {
					// Save the file
					HistoryManager.Instance.SaveSampleSheet(sample, dialog.FileName);
				} catch (System.Exception) {
					ErrorDialog box = new ErrorDialog("Error", "An error occurred saving the sample summary");
					box.ShowDialog();
				}
			}
		}
	}
}
