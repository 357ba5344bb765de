/*
 * Tracks a PumpProgress: setting Progress makes it the DataContext, subscribes to its changes and
 * shows its current state at once. Every change is queued to the dialog's thread, where Update
 * rewrites the text or, once IsDone, closes the window.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace DataTrac
{
    /// <summary>
    /// Shows the progress of a long operation as a percentage. While CanCancel is false the user
    /// cannot close it; it closes itself once Progress.IsDone.
    /// </summary>
    public partial class ProgressDialog : Window
    {
        private PumpProgress progress;

        public ProgressDialog()
        {
            InitializeComponent();

            ProgressFormatString = "{0:0}%";
            CompleteString = "Complete";
            CanCancel = true;
            Closing += (sender, e) => e.Cancel = !CanCancel;
            Closed += (sender, e) => progress.PropertyChanged -= OnProgressChanged;
        }

        /// <summary>
        /// Formats the percentage done, given as {0}.
        /// </summary>
        public string ProgressFormatString { get; set; }

        public string CompleteString { get; set; }

        public bool CanCancel { get; set; }

        public PumpProgress Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
                DataContext = progress;
                progress.PropertyChanged += OnProgressChanged;
                Update();
            }
        }

        private void OnProgressChanged(object sender, PropertyChangedEventArgs e)
        {
            // BeginInvoke lets the progress change on another thread; Update then runs on the
            // window's thread.
            Dispatcher.BeginInvoke(new Action(Update));
        }

        private void Update()
        {
            if (progress.IsDone)
            {
                ProgressText.Text = CompleteString;
                // CanCancel must be true before Close, or the Closing handler would cancel the
                // close.
                CanCancel = true;
                Close();
                return;
            }

            // For example 30 of 200 records gives 15, shown as "15%" with the default format; no
            // records yet shows 0.
            double percent = progress.TotalRecords > 0 ? 100.0 * progress.CurrentRecord / progress.TotalRecords : 0.0;
            ProgressText.Text = string.Format(ProgressFormatString, percent);
        }
    }
}
