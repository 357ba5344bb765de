// Stand-in for the Bluetooth LE adapter, used for tests on Linux: runs on the far end of the
// serial link, answers the adapter commands and, once connected, hands lines to that pump.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace PumpStation
{
    public class Station
    {
        private readonly object sync = new object();
        private Stream output;
        private Thread reader, scanner;
        private volatile bool stopped;
        private bool scanning;
        private Pump connected;

        public Station(params Pump[] pumps)
        {
            Pumps = pumps.ToList();
            ScanPeriod = TimeSpan.FromMilliseconds(300);
        }

        public List<Pump> Pumps { get; private set; }
        /// <summary>Time between rounds of RESP lines in scan mode.</summary>
        public TimeSpan ScanPeriod { get; set; }
        /// <summary>How long ATS and ATH take to answer OK; ATS scans at once, ATH scans on until OK.</summary>
        public TimeSpan ScanReplyDelay { get; set; }

        /// <summary>The pump announcing this serial (400000 and up for a Connect pump).</summary>
        public Pump Find(int serial)
        {
            return Pumps.Single(p => p.Serial == serial);
        }

        /// <summary>Starts answering lines read from input on background threads.</summary>
        public void Start(Stream input, Stream output)
        {
            this.output = output;
            reader = new Thread(() => Read(input)) { IsBackground = true, Name = "Station reader" };
            scanner = new Thread(Scan) { IsBackground = true, Name = "Station scanner" };
            reader.Start();
            scanner.Start();
        }

        /// <summary>Stops the station; the reader ends once its input closes.</summary>
        public void Stop()
        {
            stopped = true;
            scanner.Join();
            reader.Join(TimeSpan.FromSeconds(5));
        }

        private void Write(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        private void Read(Stream input)
        {
            var line = new StringBuilder();
            int b;
            try
            {
                while (!stopped && (b = input.ReadByte()) >= 0)
                {
                    if (b != '\n')
                    {
                        line.Append((char)b);
                        continue;
                    }
                    string command = line.ToString().TrimEnd('\r');
                    line.Clear();
                    lock (sync)
                    {
                        foreach (string reply in Answer(command))
                            Write(reply);
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        private List<string> Answer(string command)
        {
            if (command == "#!DiSc!")
            {
                connected = null;
                return new List<string> { "OK" };
            }
            if (connected != null)
                return connected.InRange ? connected.Command(command) : new List<string>();
            if ((command == "ATS" || command == "ATH") && ScanReplyDelay > TimeSpan.Zero)
            {
                scanning |= command == "ATS";
                TimeSpan delay = ScanReplyDelay;
                ThreadPool.QueueUserWorkItem(state =>
                {
                    Thread.Sleep(delay);
                    try
                    {
                        lock (sync)
                        {
                            scanning = command == "ATS";
                            Write("OK");
                        }
                    }
                    catch (IOException)
                    {
                    }
                });
                return new List<string>();
            }
            if (command == "ATS" || command == "ATH")
                scanning = command == "ATS";
            else if (command.StartsWith("ATD "))
                return new List<string> { Dial(command.Substring(4)) };
            else if (!command.StartsWith("ATC "))
                return new List<string> { "ERROR" };
            return new List<string> { "OK" };
        }

        private string Dial(string address)
        {
            if (scanning)
                return "DISC busy scanning";
            connected = Pumps.FirstOrDefault(p => p.Address == address && p.InRange);
            return connected != null ? "DATA" : "NORX";
        }

        private void Scan()
        {
            while (!stopped)
            {
                try
                {
                    lock (sync)
                    {
                        if (scanning)
                        {
                            foreach (Pump pump in Pumps.Where(p => p.InRange))
                                Write(String.Format("RESP {0} -60 {1}", pump.Address, pump.Serial));
                        }
                    }
                }
                catch (IOException)
                {
                }
                Thread.Sleep(ScanPeriod);
            }
        }
    }
}
