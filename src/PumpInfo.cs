using System;

namespace DataTrac
{
    /// <summary>
    /// Static facts read from a pump for the Configure Pumps tab.
    /// </summary>
    public class PumpInfo
    {
        public string SerialNumber { get; set; }

        public TimeSpan TotalRunTime { get; set; }

        /// <summary>
        /// Litres.
        /// </summary>
        public int TotalVolume { get; set; }

        public DateTime ManufactureDate { get; set; }

        public string FirmwareVersion { get; set; }

        public int HistoryRecords { get; set; }
    }
}
