/*
 * Checks that pump presets survive a save and reload through PocketPumpManager, and that a
 * preset's field errors follow its operating mode. The round-trip tests change a pump on the
 * shared fixture's station and go through the manager as the program would. They then compare both
 * the record the pump stores and what the manager reads back, and restore the pump in a finally
 * block so later tests see it unchanged. The validation tests need no pump: they set properties on
 * a new preset and read GetErrors, HasErrors and ErrorsChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PumpStation;
using Xunit;

namespace DataTrac.Tests
{
    [Collection("Pumps")]
    public class PresetTests
    {
        private readonly PumpFixture fixture;

        public PresetTests(PumpFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// As the Presets tab does: load the four presets, edit a copy, save it, load again.
        /// </summary>
        [Theory]
        [InlineData(100101, 2, OperatingMode.Flow, 250, 0.0, true, true, "5,0,250,90,10,21", 250, 0.0)]
        [InlineData(400301, 3, OperatingMode.Flow, 2505, 0.0, false, false, "1,0,250,90,10,21", 2500, 0.0)]
        [InlineData(100102, 4, OperatingMode.Pressure, 250, 12.5, true, true, "6,0,125,90,10,21", 0, 12.5)]
        public async Task SavedPresetLoadsBackInWholeMinutes(int serial, int index, OperatingMode mode, int flow, double pressure,
            bool intermittent, bool automaticStart, string stored, int flowBack, double pressureBack)
        {
            Pump pump = fixture.Pump(serial);
            PumpIdentifier id = fixture.Identify(pump);
            // The stored record is copied first so the finally block can put it back even when an
            // assertion fails part way.
            string before = pump.Presets[index - 1];
            try
            {
                List<PumpPreset> loaded = await PocketPumpManager.Instance.GetPresets(id);
                // The four slots are numbered 1 to 4, so index - 1 picks the same slot in this
                // list and on the pump.
                Assert.Equal(new[] { 1, 2, 3, 4 }, loaded.Select(p => p.Index));
                // The copy's kind follows the identifier: an IsAlt pump gets a ConnectPumpPreset
                // and any other a PocketPumpPreset. The reload is later checked to come back as
                // the same kind.
                PumpPreset preset = id.IsAlt ? (PumpPreset)new ConnectPumpPreset(loaded[index - 1]) : new PocketPumpPreset(loaded[index - 1]);
                preset.OperatingMode = mode;
                preset.FlowRate = flow;
                preset.Pressure = pressure;
                // 5430 s is 90.5 min and 1290 s is 21.5 min, while 600 s is exactly 10 min, so the
                // reload shows whether the part minute is dropped.
                preset.TotalDuration = 5430;
                preset.Intermittent = intermittent;
                preset.CycleOnDuration = 600;
                preset.CycleOffDuration = 1290;
                preset.AutomaticStart = automaticStart;
                preset.StartTime = DateTime.Today.AddHours(7.75);

                await PocketPumpManager.Instance.SavePreset(id, preset);

                // Past the record's first field, the next six are compared as text. Here the
                // Connect row's flow 2505 is stored as 250, the pressure 12.5 as 125, and the
                // durations as 90, 10 and 21 whole minutes.
                Assert.Equal(stored, string.Join(",", pump.Presets[index - 1].Split(',').Skip(1).Take(6)));
                PumpPreset back = (await PocketPumpManager.Instance.GetPresets(id))[index - 1];
                Assert.Equal(id.IsAlt, back is ConnectPumpPreset);
                Assert.Equal(mode, back.OperatingMode);
                // Flow comes back from the stored value, so 2505 returns as 2500, and in Pressure
                // mode the flow returns as 0.
                Assert.Equal(flowBack, back.FlowRate);
                Assert.Equal(pressureBack, back.Pressure);
                Assert.Equal(5400, back.TotalDuration);
                Assert.Equal(intermittent, back.Intermittent);
                // With intermittent on, 600 and 1290 return as 600 and 1260, which are 10 and 21
                // minutes; with it off, both come back as 60 whatever was saved.
                Assert.Equal(intermittent ? new[] { 600, 1260 } : new[] { 60, 60 }, new[] { back.CycleOnDuration, back.CycleOffDuration });
                Assert.Equal(automaticStart, back.AutomaticStart);
                if (automaticStart)
                {
                    // Only the time of day is compared, since 7.75 hours is 07:45 on whatever date
                    // the test runs.
                    Assert.Equal(TimeSpan.FromHours(7.75), back.StartTime.TimeOfDay);
                }
            }
            finally
            {
                pump.Presets[index - 1] = before;
            }
        }

        [Fact]
        public async Task RunningPumpRefusesThePreset()
        {
            Pump pump = fixture.Pump(100101);
            PumpIdentifier id = fixture.Identify(pump);
            string before = pump.Presets[0];
            PumpPreset preset = new PocketPumpPreset { Index = 1, OperatingMode = OperatingMode.Flow, FlowRate = 300 };
            pump.Command("pump start");
            try
            {
                await Assert.ThrowsAsync<PumpBusyException>(() => PocketPumpManager.Instance.SavePreset(id, preset));
                Assert.Equal(before, pump.Presets[0]);
            }
            finally
            {
                // The pump must be stopped again, or later sessions with it would be refused as
                // busy.
                pump.Command("pump stop");
            }
        }

        /// <summary>
        /// Each row checks both values: only the current mode's value is held to its bounds, and
        /// a zero flow is taken as unset.
        /// </summary>
        [Theory]
        [InlineData(false, OperatingMode.Flow, 4, 25.0, true, false)]
        [InlineData(false, OperatingMode.Flow, 5, 0.0, false, false)]
        [InlineData(false, OperatingMode.Flow, 500, 0.9, false, false)]
        [InlineData(false, OperatingMode.Flow, 501, 20.1, true, false)]
        [InlineData(false, OperatingMode.Flow, 0, 0.0, false, false)]
        [InlineData(false, OperatingMode.Pressure, 600, 0.9, false, true)]
        [InlineData(false, OperatingMode.Pressure, 4, 1.0, false, false)]
        [InlineData(false, OperatingMode.Pressure, 501, 20.0, false, false)]
        [InlineData(false, OperatingMode.Pressure, 0, 20.1, false, true)]
        [InlineData(false, OperatingMode.Pressure, 0, 0.0, false, true)]
        [InlineData(true, OperatingMode.Flow, 499, 0.0, true, false)]
        [InlineData(true, OperatingMode.Flow, 500, 0.9, false, false)]
        [InlineData(true, OperatingMode.Flow, 5000, 25.0, false, false)]
        [InlineData(true, OperatingMode.Flow, 5001, 0.0, true, false)]
        [InlineData(true, OperatingMode.Flow, 0, 0.0, false, false)]
        [InlineData(true, OperatingMode.Pressure, 499, 0.9, false, true)]
        [InlineData(true, OperatingMode.Pressure, 5001, 1.0, false, false)]
        [InlineData(true, OperatingMode.Pressure, 0, 20.0, false, false)]
        [InlineData(true, OperatingMode.Pressure, 0, 20.1, false, true)]
        [InlineData(true, OperatingMode.Pressure, 0, 0.0, false, true)]
        public void FlowAndPressureAreHeldToTheModesBounds(bool connect, OperatingMode mode, int flow, double pressure,
            bool flowError, bool pressureError)
        {
            // By these rows, a Pocket preset takes flow from 5 to 500 and a Connect preset from
            // 500 to 5000, while both take pressure from 1.0 to 20.0.
            PumpPreset preset = connect ? (PumpPreset)new ConnectPumpPreset() : new PocketPumpPreset();
            preset.OperatingMode = mode;
            preset.FlowRate = flow;
            preset.Pressure = pressure;

            // GetErrors gives null for a field without errors. Flow 0 passes in Flow mode, but
            // pressure 0.0 fails in Pressure mode.
            Assert.Equal(flowError, preset.GetErrors("FlowRate") != null);
            Assert.Equal(pressureError, preset.GetErrors("Pressure") != null);
        }

        [Theory]
        [InlineData(false, OperatingMode.Flow, "FlowRate", 501, 10.0)]
        [InlineData(false, OperatingMode.Pressure, "Pressure", 100, 0.5)]
        [InlineData(true, OperatingMode.Flow, "FlowRate", 400, 10.0)]
        [InlineData(true, OperatingMode.Pressure, "Pressure", 1000, 25.0)]
        public void ModeChangeClearsTheOtherModesErrorUntilItComesBack(bool connect, OperatingMode stale, string field, int flow, double pressure)
        {
            PumpPreset preset = connect ? (PumpPreset)new ConnectPumpPreset() : new PocketPumpPreset();
            preset.OperatingMode = stale;
            preset.FlowRate = flow;
            preset.Pressure = pressure;
            // Only the stale mode's value is out of bounds, so after the switch nothing should
            // remain in error.
            Assert.NotNull(preset.GetErrors(field));
            List<string> changed = new List<string>();
            // Subscribing after the error exists records only the events the mode switch raises.
            preset.ErrorsChanged += (sender, e) => changed.Add(e.PropertyName);

            preset.OperatingMode = stale == OperatingMode.Flow ? OperatingMode.Pressure : OperatingMode.Flow;

            Assert.False(preset.HasErrors);
            // Exactly one event is raised, for the field that was in error.
            Assert.Equal(new[] { field }, changed);

            preset.OperatingMode = stale;

            Assert.NotNull(preset.GetErrors(field));
        }
    }
}
