/*
 * Holds one sample's summary, its records with a set of their Index values used to skip
 * duplicates, and the events derived from them, and exposes all three through IHistoryGraphSample.
 */
using System.Collections.Generic;

namespace DataTrac
{
    public class HistorySample : IHistoryGraphSample
    {
        public HistorySummary Summary { get; set; }

        /// <summary>
        /// Set only by HistoryManager.LoadSample; samples assembled in AddRecords leave it null.
        /// </summary>
        public List<HistoryEvent> Events { get; set; }

        public List<HistoryRecord> Records { get; set; }
        public SortedSet<int> RecordIndexes { get; set; }

        public HistorySummaryBase GetSummary()
        {
            return Summary;
        }

        public IEnumerable<HistoryEvent> GetEvents()
        {
            return Events;
        }

        public IEnumerable<IHistoryGraphRecord> GetRecords()
        {
            return Records;
        }
    }
}
