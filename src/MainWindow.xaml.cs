/*
 * Main window that starts the background services and routes the chosen pump to whichever tab is
 * showing. The constructor builds a Squirrel UpdateManager and starts an unawaited update check,
 * which sets UpdateAvailable and, unless that version was ignored, offers to download, apply and
 * restart. Loaded loads history summaries and reveals the template's settings button;
 * ContentRendered starts the pump manager and takes only its first pump list. Pump-list and tab
 * selection changes both call SelectPump on the tab views, passing null to a tab being left.
 * Closing cancels the pending check, and Closed disposes the update and pump managers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;


using DataTrac.Utilities;
using DataTracCommon;
using PumpCommon;
using Squirrel;
using Environment = System.Environment;
using Assembly = System.Reflection.Assembly;

namespace DataTrac
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bindable flag that UpdateCheck sets to whether at least one release is waiting to be
        /// applied.
        /// </summary>
        public bool UpdateAvailable
        {
            get
            {
                return (bool)GetValue(UpdateAvailableProperty);
            }

            set
            {
                SetValue(UpdateAvailableProperty, value);
            }
        }

        /// <summary>
        /// Registered with a false default, so the flag stays false until the check sets it, or if
        /// the check throws first.
        /// </summary>
        public static readonly DependencyProperty UpdateAvailableProperty =
            DependencyProperty.Register("UpdateAvailable", typeof(Boolean), typeof(MainWindow),
                                        new PropertyMetadata(false));

        /// <summary>
        /// Cancelled from Closing so that an update check still running when the window closes
        /// stops before it shows its prompt.
        /// </summary>
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Null when construction failed, after a successful update, or after the window closed;
        /// Closed disposes it only while it is still set.
        /// </summary>
        public UpdateManager UpdateManager;
        /// <summary>
        /// Result of the last CheckForUpdate; UpdatePrompt reads the version and release list from
        /// it, so it relies on UpdateCheck having filled this first.
        /// </summary>
        UpdateInfo updateInfo;
        List<PumpIdentifier> pumps;

        public MainWindow()
        {
            InitializeComponent();

            Title = "DataTrac Pro";

            // Hacky bits to generate the layout after the control has been loaded.
            Loaded += (a, b) =>
            {
                HistoryManager.Instance.LoadSummaries();

                // The settings button belongs to the window template, not the content, so it is
                // looked up by name there and shown and wired only once the window has loaded.
                var button = (Button)Template.FindName("btnSettings", this);
                button.Visibility = Visibility.Visible;
                button.Click += OnSettings;
                
                UpdateLayout();

                SavedEventsCheckbox.IsChecked = true;
                PumpHistory.SelectSavedEvents();
            };

            ContentRendered += (a, b) =>
            {
                try
                {
                    // Subscribing before Start means a pump list raised during Start still reaches
                    // the handler.
                    PocketPumpManager.Instance.PumpListUpdated += OnInitialPumpListRetrieved;
                    PocketPumpManager.Instance.Start();
                }
                catch (BluetoothAdapterMissingException)
                {
                    Window window = new ErrorDialog("Bluetooth Adapter Missing",
                        "Could not locate Bluetooth adapter. Please verify the connector is plugged in and drivers are installed, and restart DataTrac Pro.");
                    window.Owner = this;
                    window.ShowDialog();
                }
                catch (Exception e)
                {
                    Window window = new ErrorDialog("Bluetooth Adapter Error", string.Format("Unable to access Bluetooth adapter: {0}", e.Message));
                    window.Owner = this;
                    window.ShowDialog();
                }

                // Registered after the try, so the pump manager is disposed on close even when
                // Start threw.
                Closed += (sender, e) =>
                {
                    PocketPumpManager.Instance.Dispose();
                };
            };

            Closing += (a, b) => { cancellationTokenSource.Cancel(); };

            Closed += (a, b) =>
            {
                // UpdatePrompt nulls this after a successful apply, and this check keeps it from
                // being disposed twice.
                if (UpdateManager != null)
                {
                    UpdateManager.Dispose();
                    UpdateManager = null;
                }
            };

            try
            {
                // If this throws, UpdateManager stays null; the check below then fails inside its
                // own catch and only logs.
                UpdateManager = new UpdateManager(Properties.Settings.Default.UpdateCheckPath);
            }
            catch (Exception e)
            {
                Console.WriteLine("Update exception: {0}", e.Message);
            }

            // Not awaited, so the constructor returns at once; the check catches and logs its own
            // exceptions.
            UpdateCheck(cancellationTokenSource.Token);
        }

        public async Task UpdatePrompt()
        {
            // Declared outside the try so the catch can close the progress dialog if it was shown.
            ProgressDialog d = null;
            try
            {
                UpdateDialog dialog = new UpdateDialog("DataTrac Update",
                    string.Format("A newer version of DataTrac is available. Would you like to install and update to DataTrac {0} now?\n\nYou are currently using DataTrac {1}",
                                  updateInfo.FutureReleaseEntry.Version, Assembly.GetExecutingAssembly().GetName().Version.ToString(3)));

                dialog.Owner = this;
                dialog.ShowDialog();

                // Closing the dialog any way other than accepting leaves everything unchanged.
                if (dialog.DialogResult == true)
                {
                    if (dialog.Ignore)
                    {
                        // Only this exact version string is ignored; UpdateCheck compares against
                        // it, so a later release prompts again.
                        Properties.Settings.Default.IgnoreUpdate = updateInfo.FutureReleaseEntry.Version.ToString();
                        Properties.Settings.Default.Save();
                        return;
                    }
                    else
                    {
                        PumpProgress progress = new PumpProgress();
                        // A total of 100 lets CurrentRecord act as a percentage for the {0:0}%
                        // format.
                        progress.TotalRecords = 100;
                        progress.IsDone = false;
                        progress.IsActive = true;
                        progress.CurrentRecord = 0;

                        d = new ProgressDialog()
                        {
                            Progress = progress,
                            ProgressFormatString = "Updating DataTrac ({0:0}%)",
                            CompleteString = "Update complete",
                            CanCancel = false,
                            Title = "Updating DataTrac",
                            Owner = this
                        };

                        d.Show();

                        // Each phase's 0–100 progress fills half the bar: download at 60 gives 30,
                        // and apply at 60 gives 30 + 50 = 80.
                        await UpdateManager.DownloadReleases(updateInfo.ReleasesToApply, (x) => { progress.CurrentRecord = x / 2; });
                        await UpdateManager.ApplyReleases(updateInfo, (x) => { progress.CurrentRecord = (x / 2) + 50; });
                    }

                    await UpdateManager.CreateUninstallerRegistryEntry();
                    UpdateManager.Dispose();
                    UpdateManager = null;

                    // RestartApp is Squirrel's static member, so the call resolves to the type and
                    // works after the field is cleared.
                    UpdateManager.RestartApp();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Update exception: {0}", e.Message);
                if (d != null)
                {
                    // The progress dialog cannot be closed by the user, so a failed update closes it.
                    d.CanCancel = true;
                    d.Close();
                }
                Window window = new ErrorDialog("Update Failed", string.Format("DataTrac could not be updated: {0}", e.Message));
                window.Owner = this;
                window.ShowDialog();
            }
        }

        async Task UpdateCheck(CancellationToken token)
        {
            try
            {
                updateInfo = await UpdateManager.CheckForUpdate(false, null);

                UpdateAvailable = updateInfo.ReleasesToApply.Count > 0;

                // Checked after UpdateAvailable is set but before prompting, so a closing window
                // never shows the dialog; the resulting OperationCanceledException is swallowed
                // below.
                token.ThrowIfCancellationRequested();

                // Example: with IgnoreUpdate holding 2.1.0, a feed offering 2.1.0 shows no prompt,
                // while 2.2.0 does.
                if (updateInfo.ReleasesToApply.Count > 0 &&
                    !Properties.Settings.Default.IgnoreUpdate.Equals(updateInfo.FutureReleaseEntry.Version.ToString()))
                    await UpdatePrompt();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Console.WriteLine("Update exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Handles only the first list event, because it unsubscribes itself; later lists come from
        /// OnScanForPumps.
        /// </summary>
        void OnInitialPumpListRetrieved(List<PumpIdentifier> pumps)
        {
            PocketPumpManager.Instance.PumpListUpdated -= OnInitialPumpListRetrieved;

            // Invoke runs the update on the window's dispatcher, since WPF controls may only be
            // changed from their own thread.
            Dispatcher.Invoke(() =>
            {
                this.pumps = pumps;

                // When a pump was selected, clearing the selection first raises a selection change
                // with no added item, so the current tab drops its pump before the list is
                // replaced.
                pumpListView.SelectedIndex = -1;
                pumpListView.ItemsSource = pumps;
            });
        }

        void OnScanForPumps(object sender, RoutedEventArgs e)
        {
            pumps = PocketPumpManager.Instance.GetPumps();

            pumpListView.SelectedIndex = -1;
            pumpListView.ItemsSource = pumps;
        }

        void OnSavedEvents(object sender, RoutedEventArgs e)
        {
            // Clearing the pump selection also fires OnPumpSelectionChanged, which on the history
            // tab selects saved events as well.
            pumpListView.SelectedIndex = -1;
            SavedEventsCheckbox.IsChecked = true;
            PumpHistory.SelectSavedEvents();
        }

        async void OnPumpSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events raised while the window is still being built are ignored.
            if (!IsLoaded)
                return;

            PumpIdentifier selected = null;

            // Only the first newly selected item counts; an empty AddedItems means the selection
            // was cleared, and null is passed on.
            if (e.AddedItems.Count > 0)
                selected = e.AddedItems[0] as PumpIdentifier;

            // Only the tab on screen is told; the others get the pump when OnTabSelectionChanged
            // switches to them.
            if (tabs.SelectedItem == tabHistory)
            {
                if (selected == null)
                {
                    SavedEventsCheckbox.IsChecked = true;
                    PumpHistory.SelectSavedEvents();
                }
                else
                {
                    SavedEventsCheckbox.IsChecked = false;
                    await PumpHistory.SelectPump(selected);
                }
            }
            else if (tabs.SelectedItem == tabTasks)
            {
                await Presets.SelectPump(selected);
            }
            else if (tabs.SelectedItem == tabConfigurePumps)
            {
                await ConfigurePumps.SelectPump(selected);
            }
            else if (tabs.SelectedItem == tabRealtime)
            {
                await PumpControlTab.SelectPump(selected);
            }
        }

        void OnSettings(object sender, RoutedEventArgs e)
        {
            SettingsDialog dialog = new SettingsDialog();
            dialog.Owner = this;

            dialog.ShowDialog();

            // Units are refreshed only when the dialog was accepted and history is showing.
            if (dialog.DialogResult == true && tabs.SelectedItem == tabHistory)
                PumpHistory.UpdateUnits();
        }

        async void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
                return;

            // SelectionChanged is a bubbling routed event, so selection changes from controls
            // inside the tabs also arrive here and are ignored.
            if (e.OriginalSource == tabs)
            {
                PumpIdentifier selected = pumpListView.SelectedItem as PumpIdentifier;

                // Hidden for every tab and shown again only when history is entered below.
                SavedEventsCheckbox.Visibility = Visibility.Collapsed;

                // The tab being left gets null so it releases its pump before the new tab takes
                // it.
                if (e.RemovedItems.Count > 0)
                {
                    if (e.RemovedItems[0] == tabHistory)
                    {
                        await PumpHistory.SelectPump(null);
                    }
                    else if (e.RemovedItems[0] == tabTasks)
                    {
                        await Presets.SelectPump(null);
                    }
                    else if (e.RemovedItems[0] == tabConfigurePumps)
                    {
                        await ConfigurePumps.SelectPump(null);
                    }
                    else if (e.RemovedItems[0] == tabRealtime)
                    {
                        await PumpControlTab.SelectPump(null);
                    }
                }

                if (e.AddedItems.Count > 0)
                {
                    if (e.AddedItems[0] == tabHistory)
                    {
                        if (selected == null)
                        {
                            pumpListView.SelectedIndex = -1;

                            // Skipped when already checked, so returning to history does not call
                            // SelectSavedEvents again.
                            if (SavedEventsCheckbox.IsChecked != true)
                            { 
                                SavedEventsCheckbox.IsChecked = true;
                                PumpHistory.SelectSavedEvents();
                            }
                        }
                        else
                        {
                            SavedEventsCheckbox.IsChecked = false;
                            await PumpHistory.SelectPump(selected);
                        }

                        SavedEventsCheckbox.Visibility = Visibility.Visible;
                    }
                    else if (e.AddedItems[0] == tabTasks)
                    {
                        await Presets.SelectPump(selected);
                    }
                    else if (e.AddedItems[0] == tabConfigurePumps)
                    {
                        await ConfigurePumps.SelectPump(selected);
                    }
                    else if (e.AddedItems[0] == tabRealtime)
                    {
                        await PumpControlTab.SelectPump(selected);
                    }
                    else if (e.AddedItems[0] == tabHelp)
                    {
                        // Entering help gives no view the pump and only clears the selected pump's
                        // IsLoading flag.
                        if (pumpListView.SelectedItem != null)
                        {
                            ((PumpIdentifier)pumpListView.SelectedItem).IsLoading = false;
                        }
                    }
                }
            }
        }
    }
}
