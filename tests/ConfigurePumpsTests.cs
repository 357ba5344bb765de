/*
 * Exercises the Configure Pumps jobs of PocketPumpManager against the pumps that PumpFixture
 * provides: loading and saving settings, fallbacks for values the tab cannot show, the STP range
 * check, pump info, clock setting, history erase, firmware update and version comparison. The
 * constructor snapshots every pump's settings, log and clock offset into restore actions, and
 * Dispose replays them, so each test may change any pump freely. Tests in the "Pumps" collection
 * share one fixture, and xUnit never runs them in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PumpStation;
using Xunit;
using Settings = DataTrac.Properties.Settings;

namespace DataTrac.Tests
{
    /// <summary>
    /// The Configure Pumps tab's jobs, as it calls PocketPumpManager. Each test puts the pumps'
    /// settings, clock and log back as they were.
    /// </summary>
    [Collection("Pumps")]
    public class ConfigurePumpsTests : IDisposable
    {
        private readonly PumpFixture fixture;
        private readonly PocketPumpManager manager = PocketPumpManager.Instance;
        /// <summary>
        /// One action per pump, filled by the constructor and run in list order by Dispose.
        /// </summary>
        private readonly List<Action> restore = new List<Action>();

        public ConfigurePumpsTests(PumpFixture fixture)
        {
            this.fixture = fixture;
            foreach (Pump pump in fixture.Station.Pumps)
            {
                // Both the dictionary and the log are copied here, so later changes a test makes
                // to pump.Settings or pump.Log do not reach the snapshot.
                var settings = new Dictionary<string, string>(pump.Settings);
                var log = pump.Log.ToList();
                TimeSpan clock = pump.ClockOffset;
                restore.Add(() =>
                {
                    // Only keys present at snapshot time are written back; a key that a test adds
                    // stays on the pump.
                    foreach (var setting in settings)
                    {
                        pump.Settings[setting.Key] = setting.Value;
                    }
                    // Clearing before AddRange restores the log's exact contents and order,
                    // whether the test added records or erased them.
                    pump.Log.Clear();
                    pump.Log.AddRange(log);
                    pump.ClockOffset = clock;
                });
            }
        }

        public void Dispose()
        {
            // Runs every pump's restore action, whichever pumps the test actually touched.
            restore.ForEach(r => r());
        }

        /// <summary>
        /// Flattens every setting into one string so a whole settings object can be checked with
        /// one Assert.Equal; invariant formatting keeps 18.7 from printing as 18,7 under a
        /// comma-decimal culture.
        /// </summary>
        private static string Show(PocketPumpSettings s)
        {
            return FormattableString.Invariant($"{s.DateFormat} {s.TimeFormat} {s.SampleRate} {s.AtmosphericPressureUnit} {s.TemperatureUnit} {s.DimTime} {s.LockTime} {s.LockEnabled} ")
                + FormattableString.Invariant($"{s.LockPassword1} {s.LockPassword2} {s.LockPassword3} {s.LockPassword4} {s.STPTemperature} {s.STPPressure}");
        }

        [Fact]
        public async Task SettingsSavedAndCopiedLoadAgainWithEveryValue()
        {
            Pump source = fixture.Pump(100101);
            PumpIdentifier sourceId = fixture.Identify(source);
            PumpIdentifier otherId = fixture.Identify(fixture.Pump(100102));

            // The tab edits a copy of the loaded settings, saves it, then copies it to the pumps ticked.
            var edited = new PocketPumpSettings(await manager.GetSettings(sourceId))
            {
                DateFormat = DateFormat.YMD, TimeFormat = TimeFormat.Hour24, SampleRate = 5,
                AtmosphericPressureUnit = AtmosphericPressureUnit.mbar, TemperatureUnit = TemperatureUnit.Celsius,
                DimTime = 10, LockTime = 2, LockEnabled = true, LockPassword = 4132, STPTemperature = 18.7, STPPressure = 99.875
            };
            // The same edited object is saved to both pumps, the way the tab copies one pump's
            // settings to the others that are ticked.
            await manager.SaveSettings(sourceId, edited);
            await manager.SaveSettings(otherId, edited);

            // Raw pump keys: temperature 18.7 is expected as "187", pressure 99.875 as "99875",
            // the password as "4132" and LockEnabled true as "1".
            Assert.Equal(new[] { "187", "99875", "4132", "1" }, new[] { "stptemp", "stppres", "lockpw", "lockon" }.Select(k => source.Settings[k]));
            // LockPassword 4132 must come back as the digits 4 1 3 2 in LockPassword1 to
            // LockPassword4.
            Assert.Equal("YMD Hour24 5 mbar Celsius 10 2 True 4 1 3 2 18.7 99.875", Show(edited));
            Assert.Equal(Show(edited), Show(await manager.GetSettings(sourceId)));
            Assert.Equal(Show(edited), Show(await manager.GetSettings(otherId)));
        }

        /// <summary>
        /// First row: dim 3, lock time 7, password 12345 and rate 2 are not accepted and fall back
        /// to 1, 1, 0 and 1. Second row: 10, 0, 9999 and 5 are accepted and kept unchanged.
        /// </summary>
        [Theory]
        [InlineData("3", "7", "12345", "2", 1, 1, 0, 1)]
        [InlineData("10", "0", "9999", "5", 10, 0, 9999, 5)]
        public async Task SettingsTheTabCannotShowFallBack(string dim, string lockTime, string password, string rate,
            int expectedDim, int expectedLock, int expectedPassword, int expectedRate)
        {
            Pump pump = fixture.Pump(100101);
            pump.Settings["dimtime"] = dim;
            pump.Settings["locktime"] = lockTime;
            pump.Settings["lockpw"] = password;
            pump.Settings["smplrate"] = rate;

            PocketPumpSettings settings = await manager.GetSettings(fixture.Identify(pump));

            Assert.Equal(new[] { expectedDim, expectedLock, expectedPassword, expectedRate },
                new[] { settings.DimTime, settings.LockTime, settings.LockPassword, settings.SampleRate });
        }

        [Theory]
        [InlineData(0.0, 99.0, null)]
        [InlineData(30.0, 102.0, null)]
        [InlineData(-0.1, 101.325, "STPTemperature")]
        [InlineData(30.1, 101.325, "STPTemperature")]
        [InlineData(25.0, 98.999, "STPPressure")]
        [InlineData(25.0, 102.001, "STPPressure")]
        public void StpOutsideItsRangeIsAnInvalidField(double temperature, double pressure, string invalid)
        {
            // Per the rows, 0 to 30 for temperature and 99 to 102 for pressure are valid with both
            // ends included; a value 0.1 or 0.001 past either end is not.
            var settings = new PocketPumpSettings { STPTemperature = temperature, STPPressure = pressure };

            foreach (string field in new[] { "STPTemperature", "STPPressure" })
            {
                // Indexing by property name yields an empty string for a valid field and a message
                // otherwise, so exactly the named field, or none at all, may be non-empty.
                Assert.Equal(field == invalid, settings[field] != string.Empty);
            }
        }

        [Theory]
        [InlineData(400301, "200301", "2016-03-01", "2016-03-01")]
        [InlineData(100101, "100101", "sometime", "0001-01-01")]
        public async Task PumpInfoIsReadForTheTab(int serial, string shownSerial, string manudate, string shownDate)
        {
            // Serial 400301 is expected to appear as 200301, and an unreadable manufacture date as
            // DateTime.MinValue, which prints as 0001-01-01.
            Pump pump = fixture.Pump(serial);
            pump.Settings["tvolume"] = "12999";
            pump.Settings["truntime"] = "3725";
            pump.Settings["manudate"] = manudate;

            PumpInfo info = await manager.GetPumpInfo(fixture.Identify(pump));

            Assert.Equal(shownSerial, info.SerialNumber);
            Assert.Equal(TimeSpan.FromSeconds(3725), info.TotalRunTime);
            // A raw tvolume of 12999 must read as 12, so the remainder past whole units is dropped
            // rather than rounded.
            Assert.Equal(12, info.TotalVolume);
            Assert.Equal(shownDate, info.ManufactureDate.ToString("yyyy-MM-dd"));
            Assert.Equal(pump.Log.Count, info.HistoryRecords);
        }

        [Fact]
        public async Task SetClockSetsThePumpClockToNow()
        {
            Pump pump = fixture.Pump(100102);
            // The clock starts 40 days behind; after SetClock the offset must lie between -3 and
            // +0.5 seconds, which allows for the time the call itself takes.
            pump.ClockOffset = TimeSpan.FromDays(-40);

            await manager.SetClock(fixture.Identify(pump));

            Assert.InRange(pump.ClockOffset.TotalSeconds, -3.0, 0.5);
        }

        [Fact]
        public async Task EraseHistoryLeavesNoRecords()
        {
            Pump pump = fixture.Pump(100102);
            PumpIdentifier id = fixture.Identify(pump);
            // A start and a stop add records, so the erase has something to remove.
            pump.Command("pump start");
            pump.Command("pump stop");

            await manager.EraseHistory(id);

            Assert.Equal(0, (await manager.GetPumpInfo(id)).HistoryRecords);
        }

        [Theory]
        [InlineData(100102)]
        [InlineData(400301)]
        public async Task UpdateFirmwareSendsEveryLineThenThePumpRunsTheBundledVersion(int serial)
        {
            PumpIdentifier id = fixture.Identify(fixture.Pump(serial));
            // IsAlt picks both the firmware file and the bundled version that the pump must report
            // after the update.
            string file = id.IsAlt ? "cp-firmware.srec" : "pp-firmware.srec";
            string bundled = id.IsAlt ? Settings.Default.CPFirmwareVersion : Settings.Default.PPFirmwareVersion;
            // Precondition: the pump starts out on older firmware, so the final equality shows the
            // update changed something.
            Assert.True(PocketPumpManager.CompareVersions((await manager.GetPumpInfo(id)).FirmwareVersion, bundled) < 0);
            var progress = new PumpProgress();

            await manager.UpdateFirmware(id, progress, file);

            // Progress must count one record per line of the file and end with CurrentRecord equal
            // to TotalRecords.
            Assert.Equal(File.ReadAllLines(file).Length, progress.TotalRecords);
            Assert.Equal(progress.TotalRecords, progress.CurrentRecord);
            Assert.Equal(bundled, (await manager.GetPumpInfo(id)).FirmwareVersion);
        }

        [Theory]
        [InlineData("1.0.0", "1.5.0", -1)]
        [InlineData("1.5.0", "1.5.0", 0)]
        [InlineData("1.10.0", "1.9.0", 1)]
        [InlineData("3.0.0", "2.9.9", 1)]
        [InlineData("2.1.0.9", "2.1.0.1", 0)]
        public void CompareVersionsOrdersByTheFirstThreeNumbers(string a, string b, int expected)
        {
            // Both argument orders are checked, so the comparison must be antisymmetric; "1.10.0"
            // above "1.9.0" shows numeric rather than string order, and the last row shows that a
            // fourth number is ignored.
            Assert.Equal(expected, PocketPumpManager.CompareVersions(a, b));
            Assert.Equal(-expected, PocketPumpManager.CompareVersions(b, a));
        }
    }
}
