// Stand-in for one air-sampling pump (Pocket, or Connect when its serial is 400000 or more),
// used for tests on Linux: answers the pump commands of the serial protocol from its own state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PumpStation
{
    /// <summary>
    /// One history record; Values are the fields after the status, as sent.
    /// </summary>
    public class LogRecord
    {
        public DateTime Time;
        public uint SampleId;
        public int Type;
        public int Flags;
        public long[] Values;

        public long Volume { get { return Values[1]; } }

        public string ToLine(int index)
        {
            return String.Format(CultureInfo.InvariantCulture, "rec={0},{1:yyyy-MM-dd HH:mm:ss},{2},{3:X4},{4}",
                index, Time, SampleId, Type << 8 | Flags, String.Join(",", Values));
        }
    }

    public class Pump
    {
        public const int Idle = 0, Running = 1, Paused = 2, Calibrating = 6;
        public const int PowerRecord = 0, ManualStart = 3, CalibrationStart = 5, ManualResume = 6, ManualPause = 7,
            ManualStop = 9, CalibrationCancelled = 10, CalibrationAccepted = 11, PeriodicRecord = 16;
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        private readonly List<LogRecord> log = new List<LogRecord>();
        private int cursor;
        private DateTime searchFrom;
        private uint sampleId;
        private DateTime? runStart;
        private DateTime? motorSince;
        private double onSeconds;
        private DateTime nextRecord;
        private int calFactor;
        private string stagedPreset;
        private string imageVersion;
        private long inletSum, inletCount;

        public Pump(int serial)
        {
            Serial = serial;
            Address = "000780" + serial.ToString("X6", CultureInfo.InvariantCulture);
            InRange = true;
            Settings = new Dictionary<string, string>
            {
                { "mfgsn", serial.ToString(CultureInfo.InvariantCulture) }, { "truntime", "0" }, { "tvolume", "0" },
                { "manudate", "2016-03-01" }, { "fwversion", IsConnect ? "2.0.0" : "1.0.0" },
                { "datefmt", "MM/DD/YYYY" }, { "timefmt", "12" }, { "smplrate", "1" }, { "presunit", "inHg" },
                { "tempunit", "F" }, { "dimtime", "1" }, { "locktime", "0" }, { "lockon", "0" }, { "lockpw", "0" },
                { "flow", IsConnect ? "200" : "100" }, { "pressure", "20" }, { "stptemp", "250" }, { "stppres", "101325" }
            };
            Presets = new string[4];
            for (int i = 0; i < 4; i++)
            {
                Presets[i] = String.Format("{0},1,0,{1},480,0,0,0000-00-00 00:00:00", i + 1, Settings["flow"]);
            }
            AddRecord(PowerRecord, Now);
        }

        /// <summary>The serial the pump announces and reports as mfgsn.</summary>
        public int Serial { get; private set; }
        public bool IsConnect { get { return Serial >= 400000; } }
        public string Address { get; private set; }
        public bool InRange { get; set; }
        public Dictionary<string, string> Settings { get; private set; }
        /// <summary>Presets 1 to 4 as "preset load" sends them.</summary>
        public string[] Presets { get; private set; }
        public int State { get; private set; }
        public bool ConstantPressure { get; private set; }
        public bool Calibrated { get; set; }
        public int CalibrationOffset { get; set; }
        /// <summary>Time between periodic records while running; null means smplrate minutes.</summary>
        public TimeSpan? RecordInterval { get; set; }
        public TimeSpan ClockOffset { get; set; }
        public DateTime Now { get { return DateTime.Now + ClockOffset; } }

        /// <summary>The history log, brought up to date.</summary>
        public List<LogRecord> Log
        {
            get
            {
                lock (this)
                {
                    CatchUp();
                    return log;
                }
            }
        }

        private int Setting(string key)
        {
            int value;
            int.TryParse(Settings[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            return value;
        }

        private int FlowMlPerMin { get { return IsConnect ? Setting("flow") * 10 : Setting("flow"); } }

        private TimeSpan Interval
        {
            get { return RecordInterval ?? TimeSpan.FromMinutes(Math.Max(1, Setting("smplrate"))); }
        }

        private double OnSecondsAt(DateTime t)
        {
            return onSeconds + (motorSince.HasValue ? (t - motorSince.Value).TotalSeconds : 0);
        }

        private int InletPressure(int flow)
        {
            return ConstantPressure && flow > 0 ? Setting("pressure") : 5 + flow / 50;
        }

        private void CatchUp()
        {
            while (State == Running && nextRecord <= Now)
            {
                AddRecord(PeriodicRecord, nextRecord);
                nextRecord += Interval;
            }
        }

        private void AddRecord(int type, DateTime t)
        {
            bool calibration = type == CalibrationStart || type == CalibrationAccepted || type == CalibrationCancelled;
            int flow = motorSince.HasValue ? FlowMlPerMin : 0;
            int inletPressure = InletPressure(flow);
            // The inlet pressure average runs over the records of the sample.
            if (type == ManualStart || type == CalibrationStart)
                inletSum = inletCount = 0;
            inletSum += inletPressure;
            inletCount++;
            long on = (long)OnSecondsAt(t);
            // Calibration records carry the offset in the volume field, times 1000 as the program
            // reads that field in mL and takes whole litres of it (non-negative offsets only).
            long volume = calibration ? unchecked((uint)(calFactor * 1000)) : (long)(OnSecondsAt(t) * FlowMlPerMin / 60);
            var values = new List<long>
            {
                ConstantPressure ? Setting("pressure") : Setting("flow"), volume,
                runStart.HasValue ? (long)(t - runStart.Value).TotalSeconds : 0, on,
                inletPressure, inletSum / inletCount, 235, 235, 2992, 2992, 240, 240, 3900, 85,
                IsConnect ? CalibrationOffset : 0, flow / 4
            };
            if (IsConnect)
            {
                values.Add(flow / 10);
                values.Add(0);
            }
            log.Add(new LogRecord
            {
                // A power-on record belongs to no sample.
                Time = t, SampleId = type == PowerRecord ? 0 : sampleId, Type = type, Values = values.ToArray(),
                Flags = (motorSince.HasValue ? 1 : 0) | (ConstantPressure ? 2 : 0) | (Calibrated ? 4 : 0)
            });
        }

        private void MotorOn()
        {
            motorSince = Now;
            nextRecord = motorSince.Value + Interval;
        }

        private void MotorOff()
        {
            onSeconds = OnSecondsAt(Now);
            motorSince = null;
        }

        /// <summary>Handles one pump command and returns the reply lines.</summary>
        public List<string> Command(string line)
        {
            lock (this)
            {
                CatchUp();
                string[] args = line.Split(' ');
                string rest = args.Length > 1 ? line.Substring(args[0].Length + 1) : "";
                switch (args[0])
                {
                    case "get":
                        return Get(rest);
                    case "set":
                        return Set(rest);
                    case "pump":
                        return PumpCommand(rest);
                    case "mon":
                        return Monitor();
                    case "preset":
                        return PresetCommand(args);
                    case "log":
                        return LogCommand(rest);
                    case "fw":
                        return Firmware(rest);
                    default:
                        return Reply("ERROR unknown command");
                }
            }
        }

        private static List<string> Reply(params string[] lines)
        {
            return lines.ToList();
        }

        private List<string> Get(string key)
        {
            if (key == "rtc")
                return Reply("rtc=" + Now.ToString(TimeFormat, CultureInfo.InvariantCulture));
            if (!Settings.ContainsKey(key))
                return Reply("ERROR unknown key");
            return Reply(key + "=" + Settings[key]);
        }

        private List<string> Set(string assignment)
        {
            int p = assignment.IndexOf('=');
            if (p <= 0)
                return Reply("ERROR");
            string key = assignment.Substring(0, p), value = assignment.Substring(p + 1);
            if (key == "rtc")
            {
                DateTime clock;
                if (!DateTime.TryParseExact(value, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out clock))
                    return Reply("ERROR");
                ClockOffset = clock - DateTime.Now;
            }
            else
            {
                Settings[key] = value;
            }
            return Reply("OK");
        }

        private List<string> PumpCommand(string command)
        {
            if (command == "status")
                return Reply(String.Format("state={0} cpressure={1}", State, ConstantPressure ? 1 : 0));

            if ((command == "start" || command == "start pressure") && State == Paused)
            {
                State = Running;
                MotorOn();
                AddRecord(ManualResume, Now);
            }
            else if ((command == "start" || command == "start pressure" || command == "cal start") && State == Idle)
            {
                sampleId++;
                runStart = Now;
                onSeconds = 0;
                ConstantPressure = command == "start pressure";
                calFactor = CalibrationOffset;
                State = command == "cal start" ? Calibrating : Running;
                MotorOn();
                AddRecord(State == Running ? ManualStart : CalibrationStart, Now);
            }
            else if (command == "pause" && State == Running)
            {
                MotorOff();
                State = Paused;
                AddRecord(ManualPause, Now);
            }
            else if (command == "stop" && (State == Running || State == Paused))
            {
                MotorOff();
                State = Idle;
                AddRecord(ManualStop, Now);
                Settings["truntime"] = (Setting("truntime") + (long)onSeconds).ToString(CultureInfo.InvariantCulture);
                Settings["tvolume"] = (Setting("tvolume") + log.Last().Volume).ToString(CultureInfo.InvariantCulture);
            }
            else if (command.StartsWith("cal factor ") && State == Calibrating)
            {
                if (!int.TryParse(command.Substring(11), NumberStyles.Integer, CultureInfo.InvariantCulture, out calFactor))
                    return Reply("ERROR");
            }
            else if ((command == "cal accept" || command == "cal cancel") && State == Calibrating)
            {
                MotorOff();
                State = Idle;
                if (command == "cal accept")
                {
                    CalibrationOffset = calFactor;
                    Calibrated = true;
                }
                AddRecord(command == "cal accept" ? CalibrationAccepted : CalibrationCancelled, Now);
            }
            else
            {
                return Reply("ERROR");
            }
            return Reply("OK");
        }

        private List<string> Monitor()
        {
            int flow = motorSince.HasValue ? FlowMlPerMin : 0;
            int inletPressure = InletPressure(flow);
            long duration = State != Idle && runStart.HasValue ? (long)(Now - runStart.Value).TotalSeconds : 0;
            return Reply(String.Format(CultureInfo.InvariantCulture,
                "mon=dur={0},ip={1},it=235,ap=2992,ipa={1},ita=235,apa=2992,bp=85,on={2},fl={3}",
                duration, inletPressure, (long)OnSecondsAt(Now), flow / 10));
        }

        private List<string> PresetCommand(string[] args)
        {
            int index;
            if (args.Length < 3 || !int.TryParse(args[2], out index) || index < 1 || index > 4)
                return Reply("ERROR");
            if (args[1] == "load")
                return Reply(Presets[index - 1]);
            if (args[1] == "new" && args.Length >= 10)
            {
                stagedPreset = String.Join(",", args.Skip(3).Take(6)) + "," + String.Join(" ", args.Skip(9));
                return Reply("OK");
            }
            if (args[1] == "save" && stagedPreset != null)
            {
                Presets[index - 1] = index + "," + stagedPreset;
                return Reply("OK");
            }
            return Reply("ERROR");
        }

        private List<string> LogCommand(string command)
        {
            if (command == "clear all")
            {
                log.Clear();
                return Reply("OK");
            }
            if (command == "next")
                return NextMatch() ? Reply(log[cursor].ToLine(cursor + 1)) : Reply("ERROR end of log");
            if (!command.StartsWith("search "))
                return Reply("ERROR");

            string arg = command.Substring(7);
            searchFrom = DateTime.MinValue;
            if (arg != "0" && !DateTime.TryParseExact(arg, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out searchFrom))
                return Reply("ERROR");
            cursor = -1;
            int count = log.Count(r => r.Time >= searchFrom);
            if (NextMatch())
                return Reply("count=" + count, log[cursor].ToLine(cursor + 1));
            string none = log.Count > 0 ? log.Last().ToLine(log.Count) : new LogRecord { Values = new long[IsConnect ? 18 : 16] }.ToLine(0);
            return Reply("count=0", none);
        }

        /// <summary>Moves the cursor to the next record at or after the searched time.</summary>
        private bool NextMatch()
        {
            do
            {
                cursor++;
            } while (cursor < log.Count && log[cursor].Time < searchFrom);
            return cursor < log.Count;
        }

        private List<string> Firmware(string command)
        {
            if (command == "erase" && IsConnect)
            {
                imageVersion = null;
                return Reply("erasing", "erase complete");
            }
            if (command == "reboot")
            {
                if (imageVersion != null)
                    Settings["fwversion"] = imageVersion;
                imageVersion = null;
                State = Idle;
                motorSince = null;
                AddRecord(PowerRecord, Now);
                return Reply("REBOOT");
            }
            if (!command.StartsWith("wS"))
                return Reply("ERROR");

            byte[] bytes = ParseRecord(command.Substring(1));
            if (bytes == null)
            {
                imageVersion = null;
                return Reply("ERROR checksum");
            }
            if (command[2] == '0')
            {
                // S0 header: two address bytes, then ASCII text naming the version.
                Match m = Regex.Match(Encoding.ASCII.GetString(bytes, 3, bytes.Length - 4), @"\d+\.\d+\.\d+");
                imageVersion = m.Success ? m.Value : null;
            }
            return Reply("OK");
        }

        /// <summary>Bytes of an S-record after its type (count first), or null when malformed.</summary>
        private static byte[] ParseRecord(string record)
        {
            string hex = record.Substring(2);
            if (hex.Length < 8 || hex.Length % 2 != 0)
                return null;
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                    return null;
            }
            int sum = bytes.Sum(b => (int)b);
            return bytes[0] == bytes.Length - 1 && (sum & 0xFF) == 0xFF ? bytes : null;
        }
    }
}
