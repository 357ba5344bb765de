/*
 * Checks how PocketPumpManager finds pumps on the shared station and how sessions fail. Covered
 * are the first reported list, matching pumps to a kind, a missing port, an out-of-range pump,
 * slow scan replies and a running pump. Each test that changes the station or a pump undoes the
 * change in a finally block, because the fixture lives for the whole collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PumpStation;
using Xunit;

namespace DataTrac.Tests
{
    [Collection("Pumps")]
    public class ScanTests
    {
        private readonly PumpFixture fixture;

        public ScanTests(PumpFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task FirstListHasBothKindsWithConnectSerialTranslated()
        {
            Task<List<PumpIdentifier>> first = fixture.FirstPumpList;
            // WhenAny returns whichever task ends first, so Assert.Same fails if no list arrives
            // within ten seconds.
            Assert.Same(first, await Task.WhenAny(first, Task.Delay(10000)));

            List<PumpIdentifier> pumps = await first;
            // The Connect pump announcing 400301 is listed as 200301, the same 200000 offset
            // Identify takes off.
            Assert.Equal(new[] { "100101", "100102", "200301" }, pumps.Select(p => p.SerialNumber));
            Assert.Equal(new[] { false, false, true }, pumps.Select(p => p.IsAlt));
            Assert.Equal(fixture.Pump(400301).Address, pumps[2].Address);
        }

        [Fact]
        public void CompatiblePumpsAreThoseOfTheSameKind()
        {
            // Waiting for every in-range pump first keeps a pump the scan has not yet reported
            // from missing in the lists.
            fixture.WaitForAllPumps();
            PumpIdentifier pocket = fixture.Identify(fixture.Pump(100101));
            PumpIdentifier connect = fixture.Identify(fixture.Pump(400301));
            PocketPumpManager manager = PocketPumpManager.Instance;

            Assert.Equal(new[] { "100101", "100102" }, manager.GetCompatiblePumps(pocket).Select(p => p.SerialNumber));
            Assert.Equal(new[] { "200301" }, manager.GetCompatiblePumps(connect).Select(p => p.SerialNumber));
            // A preset, even a new empty one, picks pumps of its own kind, just as an identifier
            // does.
            Assert.Equal(new[] { "100101", "100102" }, manager.GetCompatiblePumps(new PocketPumpPreset()).Select(p => p.SerialNumber));
            Assert.Equal(new[] { "200301" }, manager.GetCompatiblePumps(new ConnectPumpPreset()).Select(p => p.SerialNumber));
        }

        [Fact]
        public void GetPortWithoutAdapterThrows()
        {
            // Moving the port's link aside makes the port absent; the finally block moves it back
            // for later tests.
            File.Move(PumpFixture.PortName, PumpFixture.PortName + ".away");
            try
            {
                Assert.Throws<BluetoothAdapterMissingException>(() => Bluetooth.GetPort());
            }
            finally
            {
                File.Move(PumpFixture.PortName + ".away", PumpFixture.PortName);
            }
        }

        [Fact]
        public async Task SessionWithPumpOutOfRangeFailsToConnect()
        {
            Pump pump = fixture.Pump(100102);
            PumpIdentifier id = fixture.Identify(pump);
            // The pump was already listed, so the failure comes from the session itself.
            pump.InRange = false;
            try
            {
                await Assert.ThrowsAsync<ConnectFailedException>(() => PocketPumpManager.Instance.GetSettings(id));
            }
            finally
            {
                pump.InRange = true;
            }
        }

        [Fact]
        public async Task SessionsGoOnWhenTheAdapterIsSlowToTurnScanningOffAndOn()
        {
            PumpIdentifier id = fixture.Identify(fixture.Pump(100101));
            fixture.Station.ScanReplyDelay = TimeSpan.FromSeconds(1.5);
            try
            {
                // The session turns scanning off before it and on again after it.
                Assert.Equal("100101", (await PocketPumpManager.Instance.GetPumpInfo(id)).SerialNumber);
                // Waiting past the 1.5 s delay lets the late replies arrive before the delay is
                // reset.
                Thread.Sleep(2000);
            }
            finally
            {
                fixture.Station.ScanReplyDelay = TimeSpan.Zero;
            }
            // A second session shows the slow replies left the manager working.
            Assert.Equal("100101", (await PocketPumpManager.Instance.GetPumpInfo(id)).SerialNumber);
        }

        [Fact]
        public async Task SessionWithRunningPumpIsBusy()
        {
            Pump pump = fixture.Pump(100101);
            PumpIdentifier id = fixture.Identify(pump);
            pump.Command("pump start");
            try
            {
                await Assert.ThrowsAsync<PumpBusyException>(() => PocketPumpManager.Instance.GetPresets(id));
            }
            finally
            {
                pump.Command("pump stop");
            }
        }
    }
}
