/*
 * Runs pumps through start, pause, stop and calibration commands, downloads their logs the way the
 * History tab does, and checks what HistoryManager stores: summaries, loaded samples and their
 * events, CSV export and sample sheet, orphan logs, and partial downloads that a later download
 * completes. Files are written under the Pocket Pump folder in local app data, and several tests
 * read them back directly. The constructor shortens every pump's record interval to 400 ms so that
 * a one-second wait yields periodic records; Dispose stops every pump and restores the calibration
 * and the unit settings that tests change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PumpStation;
using Xunit;
using Settings = DataTrac.Properties.Settings;

namespace DataTrac.Tests
{
    /// <summary>
    /// The History tab: download and store a pump's history, list, load and export its samples.
    /// </summary>
    [Collection("Pumps")]
    public class HistoryTests : IDisposable
    {
        /// <summary>
        /// Folder where HistoryManager keeps pumps.xml, the sample logs and the Orphans folder;
        /// tests read those files from here.
        /// </summary>
        private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVEVIO", "DataTrac", "Pocket Pump");
        private readonly PumpFixture fixture;
        private readonly TemperatureUnit temperatureUnit = Settings.Default.TemperatureUnit;
        private readonly AtmosphericPressureUnit pressureUnit = Settings.Default.AtmosphericPressureUnit;
        private readonly Pump connect;
        private readonly bool calibrated;
        private readonly int offset;

        public HistoryTests(PumpFixture fixture)
        {
            this.fixture = fixture;
            connect = fixture.Pump(400301);
            // The calibration test changes the Connect pump's calibration, so its flag and offset
            // are saved for Dispose.
            calibrated = connect.Calibrated;
            offset = connect.CalibrationOffset;
            fixture.Station.Pumps.ForEach(p => p.RecordInterval = TimeSpan.FromMilliseconds(400));
        }

        public void Dispose()
        {
            foreach (Pump pump in fixture.Station.Pumps)
            {
                // Run adds the "pump " prefix, so this sends "pump cal cancel" or "pump stop".
                Run(pump, pump.State == Pump.Calibrating ? "cal cancel" : "stop");
                // A pump still in constant pressure gets a plain start and stop before the next
                // test.
                if (pump.ConstantPressure)
                {
                    Run(pump, "start", "stop");
                }
                // Null restores the pump's own record interval.
                pump.RecordInterval = null;
            }
            connect.Calibrated = calibrated;
            connect.CalibrationOffset = offset;
            Settings.Default.TemperatureUnit = temperatureUnit;
            Settings.Default.AtmosphericPressureUnit = pressureUnit;
        }

        /// <summary>
        /// Cuts a time down to the whole second, because the timestamps that are stored and read
        /// back are compared at second precision, e.g. 10:00:00.7 becomes 10:00:00.
        /// </summary>
        private static DateTime Sec(LogRecord r)
        {
            return r.Time.AddTicks(-(r.Time.Ticks % TimeSpan.TicksPerSecond));
        }

        /// <summary>Sends each step to the pump ("" waits); returns the last sample's records.</summary>
        private static List<LogRecord> Run(Pump pump, params string[] steps)
        {
            foreach (string step in steps)
            {
                if (step == "")
                {
                    // Over one second, so each wait spans more than two 400 ms periodic records
                    // and reaches a new second.
                    Thread.Sleep(1100);
                }
                else
                {
                    pump.Command("pump " + step);
                }
            }
            // The records sharing the last record's SampleId: every step of one Run call after a
            // start belongs to that sample.
            return pump.Log.Where(r => r.SampleId == pump.Log.Last().SampleId).ToList();
        }

        /// <summary>Downloads and stores the pump's new records as HistoryTab.SelectPump does.</summary>
        private async Task<List<HistoryRecord>> Download(Pump pump, PumpProgress progress = null)
        {
            PumpIdentifier id = fixture.Identify(pump);
            var records = new List<HistoryRecord>();
            bool all = false;
            try
            {
                // Starting from the last stored record for this pump means only records newer than
                // that are downloaded.
                await PocketPumpManager.Instance.LoadHistory(id, HistoryManager.Instance.LastRecordForPump(id.SerialNumber, id.IsAlt), progress ?? new PumpProgress(), records);
                all = true;
            }
            catch (OperationCanceledException)
            {
            }
            // Records are stored even after a cancel; all stays false then, so HistoryManager
            // keeps the sample as incomplete.
            HistoryManager.Instance.AddRecords(id.SerialNumber, records, all, id.IsAlt);
            return records;
        }

        private HistorySummary Listed(Pump pump, List<LogRecord> sample)
        {
            // Null when the sample is not listed; more than one summary for the sample makes
            // SingleOrDefault throw and the test fail.
            return HistoryManager.Instance.GetPumpSummaries(fixture.Identify(pump).SerialNumber).SingleOrDefault(s => s.SampleId == sample[0].SampleId);
        }

        [Theory]
        [InlineData(100102, 100.0)]
        [InlineData(400301, 2.0)]
        public async Task DownloadedRunIsListedCompleteAndLoadsItsEvents(int serial, double rate)
        {
            Pump pump = fixture.Pump(serial);
            List<LogRecord> mine = Run(pump, "start", "", "pause", "", "start", "", "stop");
            var progress = new PumpProgress();
            int count = (await Download(pump, progress)).Count;
            HistoryManager.Instance.LoadSummaries();

            // Progress counts one record fewer than the download returns, and must end with
            // CurrentRecord equal to TotalRecords.
            Assert.Equal(new[] { count - 1, count - 1 }, new[] { progress.TotalRecords, progress.CurrentRecord });
            HistorySummary summary = Listed(pump, mine);
            LogRecord stop = mine.Last();
            Assert.True(summary.IsComplete && summary.DidPause && !summary.DidFault && summary.OperatingMode == OperatingMode.Flow);
            // The summary must equal the stop record's raw fields scaled as shown, e.g. Volume
            // divided by 1000; the rate comes from the row, 100 for this Pocket pump and 2.0 for
            // the Connect one.
            Assert.Equal(new[] { rate, stop.Volume / 1000.0, stop.Values[2], stop.Values[5] / 10.0, stop.Values[7] / 10.0, stop.Values[9] / 100.0 },
                new[] { summary.Rate, summary.TotalVolume, summary.Duration.TotalSeconds, summary.AverageInletPressure, summary.AverageInletTemperature, summary.AverageAtmosphericPressure });
            List<HistorySummary> all = HistoryManager.Instance.GetAllSummaries();
            Assert.Contains(summary, all);
            // All summaries must be listed newest first.
            Assert.Equal(all.OrderByDescending(s => s.StartTime), all);

            HistorySample sample = HistoryManager.Instance.LoadSample(summary);
            // The loaded sample holds every log record of the run, each at second precision.
            Assert.Equal(mine.Select(Sec), sample.GetRecords().Select(r => r.Timestamp));
            List<LogRecord> marks = mine.Where(r => r.Type != Pump.PeriodicRecord).ToList();
            // The four marks start, pause, start and stop give three events, Running, Paused and
            // Running; each event's duration and volume is the difference between consecutive
            // marks, with volume rounded to 6 places to absorb floating error.
            Assert.Equal("Running,Paused,Running", String.Join(",", sample.Events.Select(e => e.Status)));
            Assert.Equal(marks.Skip(1).Select((r, i) => Sec(r) - Sec(marks[i])), sample.Events.Select(e => e.Duration));
            Assert.Equal(marks.Skip(1).Select((r, i) => (r.Volume - marks[i].Volume) / 1000.0), sample.Events.Select(e => Math.Round(e.AccumulatedVolume, 6)));
        }

        [Fact]
        public async Task CancelledDownloadIsKeptIncompleteAndTheNextCompletesItWithNoRecordTwice()
        {
            Pump pump = fixture.Pump(100101);
            // A first download takes in all earlier records, so only this run's records are new
            // afterwards.
            await Download(pump);
            List<LogRecord> mine = Run(pump, "start", "", "stop");
            var progress = new PumpProgress();
            progress.PropertyChanged += (s, e) =>
            {
                // Saved Events is chosen while the last record is still to come.
                if (e.PropertyName == "CurrentRecord" && progress.CurrentRecord == progress.TotalRecords - 1)
                {
                    // Cancelling when CurrentRecord reaches TotalRecords - 1 keeps the final stop
                    // record out of the partial download.
                    PocketPumpManager.Instance.CancelAsyncTask();
                }
            };
            List<HistoryRecord> partial = await Download(pump, progress);

            // The partial download ends at the record before the stop, and the incomplete sample
            // is not listed yet.
            Assert.Equal(Sec(mine[mine.Count - 2]), partial.Last().Timestamp);
            Assert.Null(Listed(pump, mine));

            await Download(pump);
            // After the next download the sample holds each record exactly once, and pumps.xml
            // records the stop as the pump's last record.
            Assert.Equal(mine.Select(Sec), HistoryManager.Instance.LoadSample(Listed(pump, mine)).Records.Select(r => r.Timestamp));
            Assert.Contains(String.Format("id=\"100101\" last=\"{0:s}\"", Sec(mine.Last())), File.ReadAllText(Path.Combine(Data, "pumps.xml")));
        }

        [Fact]
        public async Task RecordOfASampleWhoseStartIsGoneIsKeptAsAnOrphan()
        {
            Pump pump = fixture.Pump(100102);
            List<LogRecord> mine = Run(pump, "start");
            // Clearing the log after the start removes it, so the stop that follows has a sample
            // with no start record.
            pump.Command("log clear all");
            pump.Command("pump stop");
            await Download(pump);

            Assert.Null(Listed(pump, mine));
            // The stop is appended to Orphans/100102.log as index 1, its time, the sample id and
            // ManualStop, instead of being listed.
            Assert.StartsWith(String.Format("1,{0:s},{1},ManualStop,", Sec(pump.Log[0]), mine[0].SampleId),
                File.ReadLines(Path.Combine(Data, "Logs", "Orphans", "100102.log")).Last());
        }

        [Fact]
        public void ResumeOfASampleWhoseLogCannotBeReadKeepsTheLog()
        {
            var start = new HistoryRecord { Index = 1, Timestamp = new DateTime(2020, 6, 1, 10, 0, 0), SampleId = 7, Type = HistoryRecordType.ManualStart, Rate = 100 };
            var pause = new HistoryRecord { Index = 2, Timestamp = start.Timestamp.AddMinutes(1), SampleId = 7, Type = HistoryRecordType.ManualPause, Rate = 100 };
            string file = Path.Combine(Data, "Logs", new HistorySummary { PumpSerialNumber = "190002", StartTime = start.Timestamp, SampleId = 7 }.BuildPath());
            string orphans = Path.Combine(Data, "Logs", "Orphans", "190002.log");
            try
            {
                HistoryManager.Instance.AddRecords("190002", new List<HistoryRecord> { start, pause }, false, false);
                string[] lines = File.ReadAllLines(file);
                // Cutting the last line to 30 characters leaves the stored log unreadable.
                lines[lines.Length - 1] = lines[lines.Length - 1].Substring(0, 30);
                File.WriteAllLines(file, lines);

                // Sending the start again must leave the unreadable file as it is and put that
                // record in the orphan log.
                HistoryManager.Instance.AddRecords("190002", new List<HistoryRecord> { start }, false, false);

                Assert.Equal(lines, File.ReadAllLines(file));
                Assert.StartsWith("1,2020-06-01T10:00:00,7,ManualStart,", File.ReadLines(orphans).Last());
            }
            finally
            {
                // The files are deleted and summaries reloaded even when an assertion fails, so
                // later tests do not list this pump.
                File.Delete(file);
                File.Delete(orphans);
                HistoryManager.Instance.LoadSummaries();
            }
        }

        [Theory]
        [InlineData("cal accept", true)]
        [InlineData("cal cancel", false)]
        public async Task CalibrationIsListedWithItsOffsetUnlessCancelled(string end, bool listed)
        {
            // "cal factor 3" must give a listed calibration with offset 3.0, while a cancelled
            // calibration is not listed at all.
            List<LogRecord> mine = Run(connect, "cal start", "cal factor 3", end);
            await Download(connect);
            HistoryManager.Instance.LoadSummaries();

            HistorySummary summary = Listed(connect, mine);
            Assert.Equal(listed, summary != null);
            Assert.True(!listed || summary.IsCalibration && summary.CalibrationOffset == 3.0);
        }

        [Theory]
        [InlineData(100101, "start", "C", "mbar", "Set Flow (mL/min)", "100", "\"23.5\",\"1013\"", "")]
        [InlineData(400301, "start", "F", "mmHg", "Set Flow (L/min)", "2", "\"74.3\",\"760\"", ",Actual Flow (L/min)")]
        [InlineData(100102, "start pressure", "C", "inHg", "Set Pressure (inH2O)", "2", "\"23.5\",\"29.92\"", "")]
        public async Task ExportAndSampleSheetUseThePumpKindAndTheProgramUnits(int serial, string start, string t, string p,
            string rateHeader, string rate, string values, string connectHeader)
        {
            // The rows' readings are the same values in the chosen units: 23.5 C is 74.3 F, and
            // the pressure is shown as 1013 mbar, 760 mmHg or 29.92 inHg.
            Settings.Default.TemperatureUnit = t == "C" ? TemperatureUnit.Celsius : TemperatureUnit.Fahrenheit;
            Settings.Default.AtmosphericPressureUnit = (AtmosphericPressureUnit)Enum.Parse(typeof(AtmosphericPressureUnit), p, true);
            Pump pump = fixture.Pump(serial);
            List<LogRecord> mine = Run(pump, start, "stop");
            await Download(pump);
            HistorySample sample = HistoryManager.Instance.LoadSample(Listed(pump, mine));
            string export = Path.Combine(Data, "export.csv"), sheet = Path.Combine(Data, "sheet.csv");
            HistoryManager.Instance.ExportSample(sample, export);
            HistoryManager.Instance.SaveSampleSheet(sample, sheet);

            string[] rows = File.ReadAllLines(export), value = values.Split(',');
            // Only the Connect pump's export adds an Actual Flow column, and its rate header is in
            // L/min rather than mL/min.
            Assert.Equal(String.Format("Timestamp,Elapsed Time,Run State,{0},Accumulated Volume (L),STP Volume (L),Inlet Pressure (inH2O),Temperature ({1}),"
                + "Atmospheric Pressure ({2}),Battery Voltage (V),Battery Percent,DAC Output Counts,Fault Count{3}", rateHeader, t, p, connectHeader), rows[0]);
            Assert.Equal(mine.Count, rows.Length - 1);
            // Every data row must contain the quoted temperature and pressure in the program's
            // units.
            Assert.All(rows.Skip(1), row => Assert.Contains(values, row));
            Assert.Equal(new[] { "Type,Constant " + (start == "start" ? "Flow" : "Pressure"), rateHeader + ",\"" + rate + "\"" }, File.ReadLines(sheet).Skip(3).Take(2));
            Assert.Equal(new[] { "Average Atmospheric Pressure (" + p + ")," + value[1], "Average Temperature (" + t + ")," + value[0] }, File.ReadLines(sheet).Skip(7));
        }

        [Theory]
        [InlineData("RunTime", true)]
        [InlineData("TotalVolume", false)]
        public void SavedSummaryIsLoadedOnlyWithEveryRequiredKey(string missing, bool loaded)
        {
            var summary = new HistorySummary { PumpSerialNumber = "190001", IsComplete = true, StartTime = new DateTime(2020, 5, 4) };
            string file = Path.Combine(Data, "Logs", summary.BuildPath());
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var writer = new StreamWriter(file))
            {
                summary.Save(writer);
            }
            // Deletes the one saved line that starts with "# " and the key name; per the rows, a
            // summary without RunTime still loads, while one without TotalVolume does not.
            File.WriteAllLines(file, File.ReadAllLines(file).Where(l => !l.StartsWith("# " + missing)).ToList());
            try
            {
                HistoryManager.Instance.LoadSummaries();

                Assert.Equal(loaded, HistoryManager.Instance.GetAllSummaries().Any(s => s.PumpSerialNumber == "190001"));
            }
            finally
            {
                // Cleanup runs even when the assertion fails, and the reload drops the test
                // summary from the list.
                File.Delete(file);
                HistoryManager.Instance.LoadSummaries();
            }
        }
    }
}
