/*
 * Code-behind for the help tab. It shows the app version and binds the update notice to the
 * hosting window. While the tab is visible, a five-second timer cycles through five help toggle
 * buttons, wrapping back to the first. It exposes two computed flags telling whether the checked
 * button is in the first group of three or the last two. A user click on a help button stops the
 * rotation for good.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace DataTrac
{
	/// <summary>
	/// Interaction logic for HelpTab.xaml
	/// </summary>
	public partial class HelpTab : UserControl, INotifyPropertyChanged
	{
        private DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Once set by OnClick, this flag keeps IsVisibleChanged from restarting the timer, and
        /// this code never clears it.
        /// </summary>
        private bool userStoppedTimer;
        public event PropertyChangedEventHandler PropertyChanged;        

        public HelpTab()
        {
            InitializeComponent();

            //Revision number
            RevisionNumber.Text = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            this.Loaded += ((sender, e) =>
                {
                    // DataContexts are set on Loaded, because Window.GetWindow needs the control
                    // to be in a window first.
                    UpdateAvailable.DataContext = Window.GetWindow(this);
                    this.BackgroundImages.DataContext = this;
                });

            this.IsVisibleChanged += ((sender, e) =>
                {
                    if (this.userStoppedTimer)
                    {
                        return;
                    }
                    else
                    {
                        if (this.IsVisible)
                        {
                            this.timer.Start();
                        }
                        else
                        {
                            this.timer.Stop();
                        }
                    }
                });

            this.timer.Tick += ((sender, e) =>
                {
                    // Each tick checks the next button in the sequence 1 to 5. When none or the
                    // fifth is checked, it returns to button 1.
                    if (this.HelpButton1.IsChecked == true)
                    {
                        this.HelpButton2.IsChecked = true;
                    }
                    else if (this.HelpButton2.IsChecked == true)
                    {
                        this.HelpButton3.IsChecked = true;
                    }
                    else if (this.HelpButton3.IsChecked == true)
                    {
                        this.HelpButton4.IsChecked = true;
                    }
                    else if (this.HelpButton4.IsChecked == true)
                    {
                        this.HelpButton5.IsChecked = true;
                    }
                    else
                    {
                        this.HelpButton1.IsChecked = true;
                    }

                    // Both computed flags read IsChecked and do not notify on their own, so
                    // bindings are told to re-read them after every rotation.
                    this.OnPropertyChanged("HelpButtonIsPocketPump");
                    this.OnPropertyChanged("HelpButtonIsConnectPump");
                });

            this.timer.Interval = TimeSpan.FromSeconds(5);
        }

        private void OnHelpLink(object sender, RequestNavigateEventArgs e)
        {
            // The hyperlink's NavigateUri is passed to Process.Start, so the link opens outside
            // the app rather than inside it.
            Process.Start(new ProcessStartInfo(((Hyperlink)sender).NavigateUri.ToString()));
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            this.userStoppedTimer = true;
            this.timer.Stop();

            this.OnPropertyChanged("HelpButtonIsPocketPump");
            this.OnPropertyChanged("HelpButtonIsConnectPump");
        }

        private async void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            // This assumes the tab is hosted directly in a MainWindow, since the result of the
            // cast is dereferenced.
            await (Window.GetWindow(this) as MainWindow).UpdatePrompt();
        }

        /// <summary>
        /// This is true when help button 1, 2 or 3 is checked. A null IsChecked counts as
        /// unchecked.
        /// </summary>
        public bool HelpButtonIsPocketPump
        {
            get
            {
                return 
                    this.HelpButton1.IsChecked == true ||
                    this.HelpButton2.IsChecked == true ||
                    this.HelpButton3.IsChecked == true;
            }
        }

        public bool HelpButtonIsConnectPump
        {
            get 
            {
                return 
                    this.HelpButton4.IsChecked == true ||
                    this.HelpButton5.IsChecked == true;
            }
        }

        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
