/*
 * Dialog that steps a pump calibration value between -10 and 10. It binds its own properties and
 * sends each new value to the pump as soon as it changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace DataTrac
{
    /// <summary>
    /// Interaction logic for CalibrateDialog.xaml
    /// </summary>
    public partial class CalibrateDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public CalibrateDialog()
        {
            InitializeComponent();
            // XAML bindings resolve against this window. Calibration must be announced through
            // OnPropertyChanged because its auto-property setter raises no notification.
            this.DataContext = this;
        }

        public int Calibration { get; set; }
        public int Flow { get; set; }

        /// <summary>
        /// Lowers Calibration by one only while it is above -10, notifies the binding, then awaits
        /// PocketPumpManager.SetCalibrate with the new value. OnPlus mirrors this below 10, so
        /// neither button moves the value past -10 or 10.
        /// </summary>
        public async void OnMinus(object sender, RoutedEventArgs e)
        {
            if (Calibration > -10)
            {
                Calibration -= 1;
                OnPropertyChanged("Calibration");
                await PocketPumpManager.Instance.SetCalibrate(Calibration);
            }
        }

        public async void OnPlus(object sender, RoutedEventArgs e)
        {
            if (Calibration < 10)
            {
                Calibration += 1;
                OnPropertyChanged("Calibration");
                await PocketPumpManager.Instance.SetCalibrate(Calibration);
            }
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Setting DialogResult closes a window shown with ShowDialog and makes that call return
        /// true.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
