using System.ComponentModel;

namespace DataTrac
{
    /// <summary>
    /// A pump heard by the adapter: its serial number, its radio address and whether it is a
    /// Connect pump. The pump list shows it through ToString.
    /// </summary>
    public class PumpIdentifier : INotifyPropertyChanged
    {
        private bool isLoading;

        public event PropertyChangedEventHandler PropertyChanged;

        public PumpIdentifier(string serial, string address, bool isAlt = false)
        {
            SerialNumber = serial;
            Address = address;
            IsAlt = isAlt;
        }

        public string SerialNumber { get; private set; }

        public string Address { get; private set; }

        public bool IsAlt { get; private set; }

        public bool IsLoading
        {
            get
            {
                return isLoading;
            }
            set
            {
                isLoading = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs("IsLoading"));
                }
            }
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", IsAlt ? "Connect Pump" : "Pocket Pump", SerialNumber);
        }
    }
}
