/*
 * Holds a long operation's record counts and flags; each setter stores its value and raises
 * PropertyChanged with the property's name, even when the value is unchanged.
 */
using System.ComponentModel;

namespace DataTrac
{
    /// <summary>
    /// Progress of a long pump operation, bound by progress bars and the progress dialog.
    /// </summary>
    public class PumpProgress : INotifyPropertyChanged
    {
        /// <summary>
        /// ProgressDialog divides CurrentRecord by TotalRecords for its percentage.
        /// </summary>
        private int totalRecords;
        private int currentRecord;
        private bool isActive;
        private bool isDone;

        public event PropertyChangedEventHandler PropertyChanged;

        public int TotalRecords
        {
            get { return totalRecords; }
            set { totalRecords = value; OnPropertyChanged("TotalRecords"); }
        }

        public int CurrentRecord
        {
            get { return currentRecord; }
            set { currentRecord = value; OnPropertyChanged("CurrentRecord"); }
        }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; OnPropertyChanged("IsActive"); }
        }

        public bool IsDone
        {
            get { return isDone; }
            set { isDone = value; OnPropertyChanged("IsDone"); }
        }

        /// <summary>
        /// The handler is copied to a local first, so a subscriber leaving on another thread
        /// between the null check and the call cannot cause a null reference.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
