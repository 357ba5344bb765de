using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PumpStation;
using Xunit;

// PocketPumpManager and HistoryManager are process-wide singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataTrac.Tests
{
    [CollectionDefinition("Pumps")]
    public class PumpsCollection : ICollectionFixture<PumpFixture>
    {
    }

    /// <summary>
    /// Links a pseudo-terminal (socat) as COM7 in the working folder, runs the stand-in station on
    /// its far end with two Pocket pumps and one Connect pump, and starts PocketPumpManager on it
    /// as the program does.
    /// </summary>
    public class PumpFixture : IDisposable
    {
        public const string PortName = "COM7";

        private readonly Process socat;
        private readonly TaskCompletionSource<List<PumpIdentifier>> firstList = new TaskCompletionSource<List<PumpIdentifier>>();

        public PumpFixture()
        {
            File.Delete(PortName);
            socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + PortName + ",raw,echo=0 STDIO")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            for (int i = 0; i < 100 && !File.Exists(PortName); i++)
            {
                Thread.Sleep(50);
            }

            Station = new Station(new Pump(100101), new Pump(100102), new Pump(400301));
            Station.Start(socat.StandardOutput.BaseStream, socat.StandardInput.BaseStream);

            PocketPumpManager.Instance.PumpListUpdated += OnFirstList;
            try
            {
                PocketPumpManager.Instance.Start();
            }
            catch
            {
                StopLink();
                throw;
            }
        }

        public Station Station { get; private set; }

        /// <summary>The list given by the first PumpListUpdated after Start.</summary>
        public Task<List<PumpIdentifier>> FirstPumpList
        {
            get { return firstList.Task; }
        }

        private void OnFirstList(List<PumpIdentifier> pumps)
        {
            PocketPumpManager.Instance.PumpListUpdated -= OnFirstList;
            firstList.TrySetResult(pumps.ToList());
        }

        /// <summary>The stand-in pump announcing this serial (4xxxxx for a Connect pump).</summary>
        public Pump Pump(int serial)
        {
            return Station.Find(serial);
        }

        /// <summary>Waits until the manager lists the pump and returns its identifier.</summary>
        public PumpIdentifier Identify(Pump pump)
        {
            string serial = (pump.IsConnect ? pump.Serial - 200000 : pump.Serial).ToString();
            for (int i = 0; i < 300; i++)
            {
                PumpIdentifier id = PocketPumpManager.Instance.GetPumps().FirstOrDefault(p => p.SerialNumber == serial);
                if (id != null)
                {
                    return id;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("pump " + serial + " was not listed");
        }

        /// <summary>Waits until the manager lists every pump in range.</summary>
        public void WaitForAllPumps()
        {
            foreach (Pump pump in Station.Pumps.Where(p => p.InRange))
            {
                Identify(pump);
            }
        }

        public void Dispose()
        {
            PocketPumpManager.Instance.Dispose();
            StopLink();
        }

        private void StopLink()
        {
            socat.Kill();
            socat.WaitForExit();
            Station.Stop();
            File.Delete(PortName);
        }
    }
}
