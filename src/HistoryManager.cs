/*
 * Stores pump history under the local application data folder: per pump kind, a Logs tree with an
 * Orphans subfolder and a pumps.xml of each pump's newest record time. AddRecords groups records
 * read from a pump into samples by start records and sample IDs. It resumes samples whose logs
 * exist through LoadSample, appends records it cannot place to a per-pump orphan file, and writes
 * logs through SaveSample, completing a sample on its stop record. LoadSummaries fills the
 * in-memory summary list that the summary queries and the resume lookup in AddRecords read, so
 * logs from earlier sessions are seen only after it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace DataTrac
{
    /// <summary>
    /// Singleton: the constructor is private and the only instance is built by a static field
    /// initializer, so all folders and timestamps are set up on first use of the class.
    /// </summary>
    class HistoryManager
    {
        private string velvevioFolder;
        private string localDataFolder;
        private string dataTracFolder;
        private string pocketPumpFolder;
        private string connectPumpFolder;
        private string pocketPumpLogFolder;
        private string pocketPumpOrphanFolder;
        private string connectPumpLogFolder;
        private string connectPumpOrphanFolder;
        /// <summary>
        /// Newest record timestamp per pump serial number, one map per pump kind, loaded from and
        /// saved to pumps.xml in that kind's folder.
        /// </summary>
        private SortedDictionary<string, DateTime> connectPumpTimestamps;
        private SortedDictionary<string, DateTime> pocketPumpTimestamps;

        /// <summary>
        /// Summaries of both pump kinds in one list, told apart by IsConnectPump. LoadSummaries
        /// fills it and AddRecords adds to it as it meets new samples.
        /// </summary>
        private List<HistorySummary> summaries = new List<HistorySummary>();

        /// <summary>
        /// Creates each level of the folder tree if it is missing, then reads both timestamp files.
        /// Because this runs from the static initializer, an I/O exception here surfaces as a
        /// TypeInitializationException on first access to the class.
        /// </summary>
        private HistoryManager()
        {
            localDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            velvevioFolder = Path.Combine(localDataFolder, @"VELVEVIO");
            if (!Directory.Exists(velvevioFolder))
            {
                Directory.CreateDirectory(velvevioFolder);
            }

            dataTracFolder = Path.Combine(velvevioFolder, @"DataTrac");
            if (!Directory.Exists(dataTracFolder))
            {
                Directory.CreateDirectory(dataTracFolder);
            }

            pocketPumpFolder = Path.Combine(dataTracFolder, @"Pocket Pump");
            if (!Directory.Exists(pocketPumpFolder))
            {
                Directory.CreateDirectory(pocketPumpFolder);
            }

            connectPumpFolder = Path.Combine(dataTracFolder, @"Connect Pump");
            if (!Directory.Exists(connectPumpFolder))
            {
                Directory.CreateDirectory(connectPumpFolder);
            }

            pocketPumpLogFolder = Path.Combine(pocketPumpFolder, @"Logs");
            if (!Directory.Exists(pocketPumpLogFolder))
            {
                Directory.CreateDirectory(pocketPumpLogFolder);
            }

            pocketPumpOrphanFolder = Path.Combine(pocketPumpLogFolder, @"Orphans");
            if (!Directory.Exists(pocketPumpOrphanFolder))
            {
                Directory.CreateDirectory(pocketPumpOrphanFolder);
            }

            connectPumpLogFolder = Path.Combine(connectPumpFolder, @"Logs");
            if (!Directory.Exists(connectPumpLogFolder))
            {
                Directory.CreateDirectory(connectPumpLogFolder);
            }

            connectPumpOrphanFolder = Path.Combine(connectPumpLogFolder, @"Orphans");
            if (!Directory.Exists(connectPumpOrphanFolder))
            {
                Directory.CreateDirectory(connectPumpOrphanFolder);
            }

            connectPumpTimestamps = LoadPumpTimestamps(connectPumpFolder);
            pocketPumpTimestamps = LoadPumpTimestamps(pocketPumpFolder);
        }

        /// <summary>
        /// Reads pumps.xml into a map of pump id to last time. A missing file gives an empty map,
        /// and a malformed document throws out of this method. A pump element with no id, or with a
        /// missing or unparseable last attribute, is skipped on its own. A repeated id keeps the
        /// later value.
        /// </summary>
        private SortedDictionary<string, DateTime> LoadPumpTimestamps(string path)
        {
            SortedDictionary<string, DateTime> timestamps = new SortedDictionary<string, DateTime>();

            try
            {
                using (XmlReader rdr = XmlReader.Create(Path.Combine(path, "pumps.xml")))
                {
                    // Skips everything before the pumps start element; if there is none, the
                    // reader reaches the end and the second loop reads nothing.
                    while (rdr.Read())
                    {
                        if (rdr.NodeType == XmlNodeType.Element && rdr.LocalName == "pumps")
                        {
                            break;
                        }
                    }

                    while (rdr.Read())
                    {
                        if ((rdr.NodeType == XmlNodeType.Element) && (rdr.LocalName == "pump"))
                        {
                            try
                            {
                                // A missing id is turned into an exception so that the catch below
                                // drops the entry. A missing last makes DateTime.Parse throw, with
                                // the same effect.
                                string id = rdr["id"];
                                if (id == null)
                                    throw new FormatException();

                                timestamps[id] = DateTime.Parse(rdr["last"]);
                            }
                            catch (Exception)
                            {
                                // ignore
                            }
                        }
                        else if ((rdr.NodeType == XmlNodeType.EndElement) && (rdr.LocalName == "pumps"))
                        {
                            break;
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // ignore
            }

            return timestamps;
        }

        /// <summary>
        /// Rewrites pumps.xml with every entry of the map, replacing the previous file. Entries
        /// come out in ascending id order because the map is sorted.
        /// </summary>
        private void SavePumpTimestamps(SortedDictionary<string, DateTime> timestamps, string path)
        {

            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;

            using (XmlWriter wtr = XmlWriter.Create(Path.Combine(path, "pumps.xml"), xmlSettings))
            {
                wtr.WriteStartElement("pumps");

                foreach (var item in timestamps)
                {
                    wtr.WriteStartElement("pump");
                    wtr.WriteAttributeString("id", item.Key);
                    // The "s" sortable pattern, yyyy-MM-ddTHH:mm:ss, drops fractional seconds;
                    // DateTime.Parse in LoadPumpTimestamps reads it back.
                    wtr.WriteAttributeString("last", item.Value.ToString("s"));
                    wtr.WriteEndElement();
                }

                wtr.WriteEndElement();
            }
        }

        /// <summary>
        /// Returns the completed samples of one pump, newest first, leaving out calibrations that
        /// were cancelled. The list is new, but its summaries are the same objects held in
        /// summaries.
        /// </summary>
        public List<HistorySummary> GetPumpSummaries(string pumpSerialNumber)
        {
            List<HistorySummary> result = summaries.FindAll(delegate (HistorySummary summary) {
                return (summary.IsComplete && summary.PumpSerialNumber == pumpSerialNumber && (!summary.IsCalibration || !summary.CalibrationCanceled));
            });

            // Comparing b to a, rather than a to b, gives descending StartTime.
            result.Sort(delegate (HistorySummary a, HistorySummary b) {
                return b.StartTime.CompareTo(a.StartTime);
            });

            return result;
        }

        /// <summary>
        /// Same filter and order as GetPumpSummaries, across every pump of both kinds.
        /// </summary>
        public List<HistorySummary> GetAllSummaries()
        {
            List<HistorySummary> result = summaries.FindAll(delegate (HistorySummary summary) {
                return (summary.IsComplete && (!summary.IsCalibration || !summary.CalibrationCanceled));
            });

            result.Sort(delegate (HistorySummary a, HistorySummary b) {
                return b.StartTime.CompareTo(a.StartTime);
            });

            return result;
        }

        /// <summary>
        /// Rebuilds a sample from its log file and derives its events. It returns null when the
        /// file cannot be opened or read, holds only # lines, or has any record that fails to load;
        /// callers treat null as an unusable log.
        /// </summary>
        public HistorySample LoadSample(HistorySummary summary)
        {
            HistorySample sample = new HistorySample();

            sample.Summary = summary;

            sample.Records = new List<HistoryRecord>();
            sample.RecordIndexes = new SortedSet<int>();

            string logfolder = summary.IsConnectPump ? connectPumpLogFolder : pocketPumpLogFolder;
            try
            {
                using (StreamReader rdr = new StreamReader(Path.Combine(logfolder, summary.BuildPath())))
                {
                    string line = null;

                    // Skips leading lines that start with #. The first other line is consumed here
                    // and never parsed as a record, so records are read from the line after it.
                    while (((line = rdr.ReadLine()) != null) && line.StartsWith("#"))
                    {
                    }

                    if (line == null)
                    {
                        return null;
                    }

                    // Peek returns -1 at the end of the stream, which ends the record loop.
                    while (rdr.Peek() > -1)
                    {
                        HistoryRecord record = new HistoryRecord();

                        record.IsConnectPump = summary.IsConnectPump;

                        if (record.Load(rdr))
                        {
                            if (record.Type == HistoryRecordType.AutomaticStop || record.Type == HistoryRecordType.ManualStop)
                            {
                                record.Rate = summary.Rate;
                            }
                            sample.Records.Add(record);
                            sample.RecordIndexes.Add(record.Index);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            sample.Events = new List<HistoryEvent>();

            double pressureSum = 0.0;
            double temperatureSum = 0.0;
            double atmosphericPressureSum = 0.0;
            int count = 0;
            double lastVolume = 0.0;
            HistoryEvent ev = null;

            // Splits the records into events at each record whose event is not None. Example: Run
            // at 0 s, None at 10, Pause at 20, None at 30, Stop at 40 gives a Running event of 20
            // s averaged over the 10 and 20 records, then a Paused event of 20 s averaged over the
            // 20, 30 and 40 records. Each event gets the volume added since its start record. Run
            // records never enter the averages, and a non-Run boundary record counts in both
            // events it separates.
            foreach (HistoryRecord record in sample.Records)
            {
                if (record.GetEvent() != HistoryRecordEvent.Run)
                {
                    pressureSum += record.InletPressure;
                    temperatureSum += record.InletTemperature;
                    atmosphericPressureSum += record.AtmosphericPressure;
                    count++;
                }

                // An open Fault event is closed at the very next record, which starts a new event,
                // Running if that record's event is None.
                if (record.GetEvent() != HistoryRecordEvent.None || (ev != null && ev.Status == EventStatus.Fault))
                {
                    if (ev != null)
                    {
                        ev.Duration = record.Timestamp - ev.StartTime;
                        ev.AtmosphericPressure = atmosphericPressureSum / count;
                        ev.InletPressure = pressureSum / count;
                        ev.Temperature = temperatureSum / count;
                        ev.AccumulatedVolume = record.TotalVolume - lastVolume;

                        sample.Events.Add(ev);
                    }

                    // A Stop record closes the open event and ends the walk; no event starts at
                    // it, and any records after it are ignored.
                    if (record.GetEvent() == HistoryRecordEvent.Stop)
                    {
                        break;  // Done with records
                    }

                    ev = new HistoryEvent();

                    ev.StartTime = record.Timestamp;
                    ev.Rate = record.Rate;
                    ev.OperatingMode = sample.Summary.OperatingMode;
                    ev.FlowUnit = sample.Summary.FlowUnit;

                    switch (record.GetEvent())
                    {
                        case HistoryRecordEvent.None:
                        case HistoryRecordEvent.Run:
                            ev.Status = EventStatus.Running;
                            break;

                        case HistoryRecordEvent.Pause:
                            ev.Status = EventStatus.Paused;
                            break;

                        case HistoryRecordEvent.Fault:
                            ev.Status = EventStatus.Fault;
                            break;
                    }

                    // The start record seeds the new event's sums unless it is a Run record, which
                    // the averages always exclude.
                    if (record.GetEvent() != HistoryRecordEvent.Run)
                    {
                        pressureSum = record.InletPressure;
                        temperatureSum = record.InletTemperature;
                        atmosphericPressureSum = record.AtmosphericPressure;
                        count = 1;
                    }
                    else
                    {
                        pressureSum = 0.0;
                        temperatureSum = 0.0;
                        atmosphericPressureSum = 0.0;
                        count = 0;
                    }
                    lastVolume = record.TotalVolume;
                }
            }

            // An event still open after the last record, when no Stop record appears, is not added
            // to Events.
            return sample;
        }

        /// <summary>
        /// Writes the whole log, replacing any earlier file: first the summary, then the first
        /// record's headers and every record. The directory is created first because the path from
        /// BuildPath may include subfolders below the log folder.
        /// </summary>
        private void SaveSample(HistorySample sample)
        {
            string logfolder = sample.Summary.IsConnectPump ? connectPumpLogFolder : pocketPumpLogFolder;
            string filename = Path.Combine(logfolder, sample.Summary.BuildPath());

            if (!Directory.Exists(Path.GetDirectoryName(filename)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
            }

            using (StreamWriter wtr = new StreamWriter(filename))
            {
                sample.Summary.Save(wtr);
                if (sample.Records.Count > 0)
                {
                    sample.Records[0].WriteHeaders(wtr);
                    foreach (HistoryRecord record in sample.Records)
                    {
                        record.Save(wtr);
                    }
                }
            }
        }

        /// <summary>
        /// Writes only the records, under export headers that include the calibration offset; a
        /// sample without records gives an empty file.
        /// </summary>
        public void ExportSample(HistorySample sample, string filename)
        {
            using (StreamWriter wtr = new StreamWriter(filename))
            {
                if (sample.Records.Count > 0)
                {
                    sample.Records[0].WriteExportHeaders(wtr, sample.Summary.CalibrationOffset);
                    foreach (HistoryRecord record in sample.Records)
                    {
                        record.Export(wtr);
                    }
                }
            }
        }
        /// <summary>
        /// Writes a two-column label,value sheet of the summary. Quoting keeps each numeric value
        /// in one field even when the current culture formats it with a comma.
        /// </summary>
        public void SaveSampleSheet(HistorySample sample, string filename)
        {
            HistorySummary sampleSummary = sample.Summary;
            using (StreamWriter wtr = new StreamWriter(filename))
            {
                wtr.WriteLine("Pump,{0}", sampleSummary.PumpSerialNumber);
                wtr.WriteLine("Start Time,{0:g}", sampleSummary.StartTime);
                wtr.WriteLine("Duration,{0}", sampleSummary.Duration);

                if (sampleSummary.OperatingMode == OperatingMode.Flow)
                {
                    wtr.WriteLine("Type,Constant Flow");
                }
                else
                {
                    wtr.WriteLine("Type,Constant Pressure");
                }

                if (sampleSummary.OperatingMode == OperatingMode.Pressure)
                {
                    wtr.WriteLine("Set Pressure (inH2O),\"{0}\"", sampleSummary.Rate);
                }
                else
                {
                    wtr.WriteLine("Set Flow ({0}),\"{1}\"", sampleSummary.IsConnectPump ? "L/min" : "mL/min", sampleSummary.Rate);
                }

                wtr.WriteLine("Total Volume (L),\"{0}\"", sampleSummary.TotalVolume);

                wtr.WriteLine("Average Inlet Pressure (inH2O),\"{0}\"", sampleSummary.AverageInletPressure);

                // Formatting with "{1}" returns only the unit name, the zero value being
                // discarded; "{0}" gives the value in that unit.
                wtr.WriteLine("Average Atmospheric Pressure ({0}),\"{1}\"", AtmosphericPressureDefaults.Format(0.0, "{1}"), AtmosphericPressureDefaults.Format(sampleSummary.AverageAtmosphericPressure, "{0}"));
                wtr.WriteLine("Average Temperature ({0}),\"{1}\"", TemperatureDefaults.GetExportUnit(), TemperatureDefaults.Format(sampleSummary.AverageInletTemperature, "{0}"));
            }
        }

        /// <summary>
        /// Rebuilds summaries from scratch by scanning both log folders recursively for .log files.
        /// Files that fail to load, or throw while being read, are skipped silently.
        /// </summary>
        public void LoadSummaries()
        {
            summaries.Clear();

            string[] folders = { pocketPumpLogFolder, connectPumpLogFolder };

            foreach (string folder in folders)
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*.log", SearchOption.AllDirectories))
                {
                    // Orphan files, named by pump id inside the Orphans folders, hold only saved
                    // records and no summary, so any path containing Orphans is excluded.
                    if (!file.Contains("Orphans"))
                    {
                        HistorySummary summary = new HistorySummary();
                        summary.IsConnectPump = (folder == connectPumpLogFolder);

                        try
                        {
                            using (StreamReader rdr = new StreamReader(file))
                            {
                                if (summary.Load(rdr))
                                {
                                    // A log is accepted only at the path its own summary gives. A
                                    // file renamed or moved within the folder is therefore
                                    // ignored, and SaveSample writes back to the same path it was
                                    // read from.
                                    if (file == Path.Combine(folder, summary.BuildPath()))
                                    {
                                        summaries.Add(summary);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // ignore
                        }
                    }
                }
            }
        }

        private static HistoryManager instance = new HistoryManager();
        public static HistoryManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// An unknown pump gives default(DateTime), which is DateTime.MinValue, so any record is
        /// newer than it.
        /// </summary>
        public DateTime LastRecordForPump(string pumpId, bool isConnectPump)
        {
            var timestamps = isConnectPump ? connectPumpTimestamps : pocketPumpTimestamps;
            if (timestamps.ContainsKey(pumpId))
            {
                return timestamps[pumpId];
            }

            return default(DateTime);
        }

        /// <summary>
        /// Fills the summary's totals from the last record, so it needs at least one record: Last
        /// throws InvalidOperationException on an empty list.
        /// </summary>
        private void CompleteSample(HistorySample sample)
        {
            HistoryRecord last = sample.Records.Last();
            sample.Summary.Duration = last.TotalTime;
            sample.Summary.RunTime = last.OnTime;

            // Calibration samples take the last record's instantaneous readings and store its
            // TotalVolume, truncated toward zero (3.9 gives 3), as the offset, leaving TotalVolume
            // unset. Other samples take the last record's running averages and total volume.
            if (last.Type == HistoryRecordType.CalibrationAccepted || last.Type == HistoryRecordType.CalibrationCancelled)
            {
                sample.Summary.CalibrationOffset = (int)last.TotalVolume;
                sample.Summary.CalibrationCanceled = (last.Type == HistoryRecordType.CalibrationCancelled);
                sample.Summary.AverageInletPressure = last.InletPressure;
                sample.Summary.AverageInletTemperature = last.InletTemperature;
                sample.Summary.AverageAtmosphericPressure = last.AtmosphericPressure;
                sample.Summary.AverageAtmosphericTemperature = last.AtmosphericTemperature;
            }
            else
            {
                sample.Summary.AverageInletPressure = last.InletPressureAverage;
                sample.Summary.AverageInletTemperature = last.InletTemperatureAverage;
                sample.Summary.AverageAtmosphericPressure = last.AtmosphericPressureAverage;
                sample.Summary.AverageAtmosphericTemperature = last.AtmosphericTemperatureAverage;
                sample.Summary.TotalVolume = last.TotalVolume;
            }
            sample.Summary.IsComplete = true;
        }

        /// <summary>
        /// Merges the records read from one pump into sample logs, taking them in list order. A
        /// sample stays open until its stop record, a start record, or a record of another known
        /// sample ends it; the sample still open at the end is saved. Records already in a sample,
        /// matched by Index, are not added again, so a resumed sample can be fed overlapping
        /// records. Afterwards the pump's newest timestamp is stored if it moved forward.
        /// </summary>
        public void AddRecords(string pumpId, List<HistoryRecord> records, bool retrievedAll, bool isConnectPump)
        {
            // Tracks the latest timestamp among all records, orphaned ones included, since it is
            // updated before any record is skipped. With an empty list it stays at
            // default(DateTime).
            DateTime newest = new DateTime();
            HistorySample sample = null;
            string orphanfolder = isConnectPump ? connectPumpOrphanFolder : pocketPumpOrphanFolder;

            foreach (HistoryRecord record in records)
            {
                if (record.Timestamp > newest)
                {
                    newest = record.Timestamp;
                }

                // A start record first completes and saves any open sample, then begins or resumes
                // its own.
                if (record.IsStart)
                {
                    if (sample != null)
                    {
                        CompleteSample(sample);
                        SaveSample(sample);
                        sample = null;
                    }

                    HistorySummary summary = summaries.Find(delegate (HistorySummary s) {
                        return (s.SampleId == record.SampleId && s.PumpSerialNumber == pumpId && s.IsConnectPump == isConnectPump);
                    });

                    // If there is an existing summary this is a resume; otherwise it's a new sample
                    //
                    if (summary == null)
                    {
                        summary = new HistorySummary();

                        summary.PumpSerialNumber = pumpId;
                        summary.SampleId = record.SampleId;

                        summary.IsComplete = false;
                        summary.StartTime = record.Timestamp;

                        summary.DidFault = false;
                        summary.DidPause = false;
                        summary.IsCalibrated = false;

                        summary.IsConnectPump = isConnectPump;

                        // A calibration sample leaves OperatingMode unset here; only other samples
                        // take it from the start record.
                        if (record.Type == HistoryRecordType.CalibrationStart)
                        {
                            summary.IsCalibration = true;
                        }
                        else
                        {
                            summary.IsCalibration = false;
                            summary.OperatingMode = record.IsConstantPressure ? OperatingMode.Pressure : OperatingMode.Flow;
                        }

                        summary.Rate = record.Rate;

                        // The summary is listed at once, so later records of this sample, in this
                        // call or a later one, find it. It stays incomplete until CompleteSample
                        // runs.
                        summaries.Add(summary);
                    }
                    else
                    {
                        // If the existing log cannot be loaded, the record is kept as an orphan
                        // so that the log is not overwritten.
                        sample = LoadSample(summary);
                        if (sample == null)
                        {
                            Console.WriteLine("Could not load sample id {0} from pump {1}; recording record as orphan",
                                              record.SampleId,
                                              pumpId);
                            // Orphans are appended to one file per pump, which is created if
                            // needed. Nothing in this class reads them back into a sample.
                            using (StreamWriter wtr = new StreamWriter(Path.Combine(orphanfolder, pumpId + ".log"), true))
                            {
                                record.Save(wtr);
                            }

                            continue;
                        }
                    }

                    // Only the new-summary path reaches here with sample still null. A resumed
                    // sample already holds the records and indexes loaded from its log.
                    if (sample == null)
                    {
                        sample = new HistorySample();
                        sample.Summary = summary;
                    }
                }
                else if (sample == null
                         || sample.Summary.PumpSerialNumber != pumpId
                         || sample.Summary.SampleId != record.SampleId
                         || sample.Summary.IsConnectPump != isConnectPump)
                {
                    // Not a start record, and not in an ongoing sample, find summary
                    HistorySummary summary = summaries.Find(delegate (HistorySummary s) {
                        return (s.PumpSerialNumber == pumpId && s.SampleId == record.SampleId && s.IsConnectPump == isConnectPump);
                    });

                    // A non-start record outside the open sample joins its own sample only if that
                    // sample's summary exists. The open sample is then completed and saved, and
                    // the other sample is reloaded from its log.
                    if (summary != null)
                    {
                        if (sample != null)
                        {
                            CompleteSample(sample);
                            SaveSample(sample);
                        }
                        sample = LoadSample(summary);
                        if (sample == null)
                        {
                            Console.WriteLine("Could not load sample id {0} from pump {1}; recording record as orphan",
                                              record.SampleId,
                                              pumpId);

                            using (StreamWriter wtr = new StreamWriter(Path.Combine(orphanfolder, pumpId + ".log"), true))
                            {
                                record.Save(wtr);
                            }

                            continue;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Could not find start time for sample {0} from pump {1}; recording record as orphan",
                                          record.SampleId,
                                          pumpId);
                        using (StreamWriter wtr = new StreamWriter(Path.Combine(orphanfolder, pumpId + ".log"), true))
                        {
                            record.Save(wtr);
                        }

                        continue;
                    }
                }


                // A new sample gets its record list here; loaded samples already have one from
                // LoadSample.
                if (sample.Records == null)
                {
                    sample.Records = new List<HistoryRecord>();
                    sample.RecordIndexes = new SortedSet<int>();
                }


                // A duplicate Index is not added again, yet the flag and event handling below
                // still runs for it, so a repeated stop record completes and saves the sample
                // again.
                if (!sample.RecordIndexes.Contains(record.Index))
                {
                    sample.Records.Add(record);
                    sample.RecordIndexes.Add(record.Index);
                }

                if (record.Type == HistoryRecordType.ManualPause)
                {
                    sample.Summary.DidPause = true;
                }

                if (record.IsCalibrated)
                {
                    sample.Summary.IsCalibrated = true;
                }

                // A stop record completes, saves and closes the sample, so the next record with
                // the same sample ID reloads the log through LoadSample.
                switch (record.GetEvent())
                {
                    case HistoryRecordEvent.Fault:
                        sample.Summary.DidFault = true;
                        break;

                    case HistoryRecordEvent.Stop:
                        CompleteSample(sample);
                        SaveSample(sample);
                        sample = null;
                        break;
                }
            }

            // A sample still open at the end is always saved but is marked complete only when
            // retrievedAll is true. An incomplete sample stays out of the summary queries, and a
            // later call can reload and extend it.
            if (sample != null)
            {
                if (retrievedAll)
                {
                    CompleteSample(sample);
                }
                SaveSample(sample);
            }

            var ts = isConnectPump ? connectPumpTimestamps : pocketPumpTimestamps;
            string folder = isConnectPump ? connectPumpFolder : pocketPumpFolder;

            // The timestamp file is rewritten only for a pump seen for the first time or a newer
            // record. With an empty list, a pump seen for the first time is stored with
            // default(DateTime).
            if (!ts.ContainsKey(pumpId) || (newest > ts[pumpId]))
            {
                ts[pumpId] = newest;
                SavePumpTimestamps(ts, folder);
            }
        }
    }
}
