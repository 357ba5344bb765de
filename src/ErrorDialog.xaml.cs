/*
 * Shows modal error messages about pumps: each static helper puts the pump's serial number into a
 * fixed title and text and passes them to Show, which builds an ErrorDialog, makes the main window
 * its owner and waits until the user closes it.
 */
using System.Windows;

namespace DataTrac
{
    /// <summary>
    /// Tells the user that something failed; the statics give the messages for pump sessions.
    /// </summary>
    public partial class ErrorDialog : Window
    {
        public ErrorDialog(string title, string message)
        {
            InitializeComponent();

            Title = title;
            MessageText.Text = message;
        }

        public static void PumpBusy(string serial)
        {
            Show("Pump Busy", string.Format("Pump {0} is running or paused. Stop the pump and try again.", serial));
        }

        public static void FailedToConnect(string serial)
        {
            Show("Connection Failed", string.Format("Could not connect to pump {0}. Ensure that it is powered on and in range, and try again.", serial));
        }

        public static void PumpTimedOut(string serial)
        {
            Show("Pump Not Responding", string.Format("Pump {0} stopped responding. Ensure that it is powered on and in range, and try again.", serial));
        }

        public static void OtherPumpException(string serial, string message)
        {
            Show("Pump Error", string.Format("An error occurred with pump {0}: {1}", serial, message));
        }

        private static void Show(string title, string message)
        {
            ErrorDialog dialog = new ErrorDialog(title, message);
            // With the main window as owner the dialog stays above it, and ShowDialog blocks the
            // caller, so the helpers return only after the message is dismissed.
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();
        }
    }
}
