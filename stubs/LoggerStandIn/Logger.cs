// Stand-in for a data logger of the 2n kind (no real logger exists on these machines). It keeps a
// logger's own state (serial number, firmware, ports with their sensors and channels, a log of
// stored samples and events, alarm limits, a clock, battery state, sensor names) and answers the
// requests that BranoRa Reader's DeviceComVersion2n* classes send over TCP:
// "GET /request.htm?<command> HTTP/1.1", answered "HTTP/1.1 200 OK" with a chunked body; the
// connection stays open until the program closes it. Every reply is computed from that state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LoggerStandIn
{
    /// <summary>
    /// One channel of a sensor: its type letter (T, H or P), its scaling between 16-bit codes and
    /// measurements, its alarm limits and the reading it shows now.
    /// </summary>
    public class LoggerChannel
    {
        public const int MinCode = -30000;
        public const int MaxCode = 30000;

        public char Type;
        public string Units;
        public double MinMeasurement;
        public double MaxMeasurement;
        public double Current;
        public double LowLimit;
        public double HighLimit;
        public int AlarmSeconds = 60;

        public LoggerChannel(char type, double current)
        {
            Type = type;
            Current = current;
            if (type == 'T') { Units = "C"; MinMeasurement = -40; MaxMeasurement = 85; LowLimit = 2; HighLimit = 24; }
            else if (type == 'H') { Units = "%"; MinMeasurement = 0; MaxMeasurement = 100; LowLimit = 10; HighLimit = 90; }
            else { Units = "inHg"; MinMeasurement = 20; MaxMeasurement = 35; LowLimit = 25; HighLimit = 32; }
        }

        public short ToCode(double value)
        {
            value = Math.Max(MinMeasurement, Math.Min(MaxMeasurement, value));
            return (short)Math.Round(MinCode + (value - MinMeasurement) / (MaxMeasurement - MinMeasurement) * (MaxCode - MinCode));
        }

        public double FromCode(short code)
        {
            return (code - MinCode) / (double)(MaxCode - MinCode) * (MaxMeasurement - MinMeasurement) + MinMeasurement;
        }

        /// <summary>'H' above the high limit, 'L' below the low one, else 'N'.</summary>
        public char AlarmState(double value)
        {
            return value > HighLimit ? 'H' : value < LowLimit ? 'L' : 'N';
        }
    }

    /// <summary>
    /// A sensor port and its log. A record is one code per channel: a sample, or an event whose
    /// code stands in the last channel (the logger's alarm channel).
    /// </summary>
    public class LoggerPort
    {
        public const short TestStart = -32768, TestEnd = -32767, SensorChange = -32762, NoSample = -32756;
        public static readonly short[] AlarmStart = { -32766, -32765 };
        public static readonly short[] AlarmEnd = { -32764, -32763 };

        public string Model = "TH-2";
        public string SerialNumber;
        public string Name;                 // null: the default name
        public DateTime Calibrated = new DateTime(2025, 6, 1, 12, 0, 0);
        public int SamplePeriod = 10;
        public int StorePeriod = 60;
        public DateTime Start;              // time of the first stored sample
        public List<LoggerChannel> Channels = new List<LoggerChannel>();
        public List<short[]> Records = new List<short[]>();
        public bool AlarmEnabled = true;
        public int RelaySeconds = 30;
        private char[] _alarm_state;

        public int NumSamples { get { return Records.Count(r => !IsEvent(r)); } }
        public DateTime Last { get { return Start.AddSeconds((long)StorePeriod * (NumSamples - 1)); } }

        public static bool IsEvent(short[] record)
        {
            short code = record[record.Length - 1];
            return code == TestStart || code == TestEnd || code == SensorChange || AlarmStart.Contains(code) || AlarmEnd.Contains(code);
        }

        /// <summary>
        /// Stores one sample of the given values, followed by an alarm start or end event for each
        /// channel whose alarm state changes with it.
        /// </summary>
        public void Store(double[] values)
        {
            if (_alarm_state == null)
                _alarm_state = Channels.Select(c => 'N').ToArray();
            Records.Add(Channels.Select((c, i) => c.ToCode(values[i])).ToArray());
            for (int i = 0; i < Channels.Count && i < 2; i++)
            {
                char state = AlarmEnabled ? Channels[i].AlarmState(values[i]) : 'N';
                if (state != _alarm_state[i])
                {
                    if (_alarm_state[i] != 'N')
                        AddEvent(AlarmEnd[i]);
                    if (state != 'N')
                        AddEvent(AlarmStart[i]);
                    _alarm_state[i] = state;
                }
            }
        }

        public void AddEvent(short code)
        {
            short[] record = new short[Channels.Count];
            record[record.Length - 1] = code;
            Records.Add(record);
        }
    }

    /// <summary>
    /// The logger: its identity, ports, clock and battery, the requests it answers, and a record
    /// of what it was asked to do.
    /// </summary>
    public class Logger
    {
        public string Banner = "ThermaViewer2";
        public string Firmware = "5.0.12";
        public string SerialNumber = "0000004567";
        public int MemoryBytes = 131072;
        public bool AcAlarmEnabled = true;
        public bool BatteryLow = false;
        public TimeSpan ClockOffset = TimeSpan.Zero;
        public List<LoggerPort> Ports = new List<LoggerPort>();   // a null entry is a port with no sensor
        public int Reboots;
        public int CorruptNextChecksums;      // the next blocks sent carry a wrong checksum
        public int Requests;
        public readonly int[] Asked = new int[128];   // requests by command letter
        public readonly object Sync = new object();

        public DateTime Clock { get { return DateTime.Now.Add(ClockOffset); } }
        public int NumChannels { get { return Ports.Where(p => p != null).Select(p => p.Channels.Count).DefaultIfEmpty(0).Max(); } }

        /// <summary>
        /// A logger with the given ports (each a string of channel types, e.g. "TH"; "" for a port
        /// with no sensor), whose log holds the given hours of samples up to now: a slow daily
        /// swing around each channel's current reading, with any alarm events it causes, and a test
        /// half way through.
        /// </summary>
        public static Logger Create(string[] ports, double history_hours, int store_period)
        {
            Logger logger = new Logger();
            DateTime now = logger.Clock;
            int samples = (int)(history_hours * 3600 / store_period) + 1;
            DateTime first = now.AddSeconds(-(long)store_period * (samples - 1));
            first = new DateTime(first.Year, first.Month, first.Day, first.Hour, first.Minute, first.Second);
            for (int p = 0; p < ports.Length; p++)
            {
                if (ports[p] == "") { logger.Ports.Add(null); continue; }
                LoggerPort port = new LoggerPort();
                port.SerialNumber = (12340 + p + 1).ToString("0000000000");
                port.StorePeriod = store_period;
                port.Start = first;
                foreach (char type in ports[p])
                    port.Channels.Add(new LoggerChannel(type, type == 'T' ? 21.5 : type == 'H' ? 45.0 : 29.9));
                for (int i = 0; i < samples; i++)
                {
                    double phase = 2 * Math.PI * i * store_period / 86400.0 + p;
                    port.Store(port.Channels.Select(c => Math.Round(c.Current + (c.Type == 'T' ? 3 : 5) * Math.Sin(phase), 2)).ToArray());
                    if (i == samples / 2)
                    {
                        port.AddEvent(LoggerPort.TestStart);
                        port.AddEvent(LoggerPort.TestEnd);
                    }
                }
                logger.Ports.Add(port);
            }
            return logger;
        }

        /// <summary>
        /// Stores a sample of the current readings for each store period passed since the last one.
        /// </summary>
        public void CatchUp()
        {
            DateTime now = Clock;
            foreach (LoggerPort port in Ports.Where(p => p != null))
                while (port.NumSamples == 0 || port.Last.AddSeconds(port.StorePeriod) <= now)
                {
                    if (port.NumSamples == 0) port.Start = now;
                    port.Store(port.Channels.Select(c => c.Current).ToArray());
                }
        }

        /// <summary>A test run by hand: a test start and end after the newest sample of each port.</summary>
        public void RunTest()
        {
            lock (Sync)
                foreach (LoggerPort port in Ports.Where(p => p != null))
                {
                    port.AddEvent(LoggerPort.TestStart);
                    port.AddEvent(LoggerPort.TestEnd);
                }
        }

        static string Num(double value)
        {
            return value.ToString("0.0##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The reply to one request (the text after "request.htm?"), or null for an unknown command.
        /// </summary>
        public byte[] Answer(string request)
        {
            lock (Sync)
            {
                Requests++;
                CatchUp();
                if (request.Length == 0) return null;
                if (request[0] < 128) Asked[request[0]]++;
                switch (request[0])
                {
                    case 'I': return Text(DeviceInfo());
                    case '?': return Text(SensorInfo());
                    case 'T': return Text(Current());
                    case 'A': return Text(AlarmInfo());
                    case 'D': return Text(DebugInfo());
                    case 'd': return SampleData(request);
                    case 'R': return Text(Reboot(request.Substring(1)));
                    case 'N': return Text(Rename(request.Substring(1)));
                    default: return null;
                }
            }
        }

        static byte[] Text(string text) { return Encoding.ASCII.GetBytes(text.Replace("\n", "\r\n")); }

        string DeviceInfo()
        {
            return Banner + " " + Firmware + "\nSerial " + SerialNumber + "\n" + Ports.Count + " ports\n"
                + NumChannels + " channels\n" + MemoryBytes + " bytes memory\n";
        }

        string SensorInfo()
        {
            StringBuilder s = new StringBuilder();
            for (int p = 0; p < Ports.Count; p++)
            {
                LoggerPort port = Ports[p];
                s.Append(p + 1).Append('\n');
                if (port == null) { s.Append("No data\n"); continue; }
                s.Append("Model ").Append(port.Model).Append("\nSerial ").Append(port.SerialNumber).Append('\n');
                s.Append(port.Channels.Count).Append(" channels\n");
                s.Append("Calibrated ").Append(port.Calibrated.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture)).Append('\n');
                foreach (LoggerChannel c in port.Channels)
                    s.Append("2 points\nMeasured ").Append(Num(c.MinMeasurement)).Append("\nActual ").Append(Num(c.MinMeasurement))
                     .Append("\nMeasured ").Append(Num(c.MaxMeasurement)).Append("\nActual ").Append(Num(c.MaxMeasurement)).Append('\n');
                s.Append("Sampled every ").Append(port.SamplePeriod).Append(" seconds\nStored every ").Append(port.StorePeriod).Append(" seconds\n");
                s.Append(port.Last.ToString("MM/dd/yy\nHH:mm:ss", CultureInfo.InvariantCulture)).Append('\n');
                s.Append(port.Start.ToString("MM/dd/yy\nHH:mm:ss", CultureInfo.InvariantCulture)).Append('\n');
                for (int i = 0; i < port.Channels.Count; i++)
                {
                    LoggerChannel c = port.Channels[i];
                    s.Append(i + 1).Append(c.Type).Append("\n16 bits signed\n");
                    s.Append((LoggerChannel.MaxCode & 0xFFFF).ToString("X4")).Append(' ').Append(Num(c.MaxMeasurement)).Append('\n');
                    s.Append((LoggerChannel.MinCode & 0xFFFF).ToString("X4")).Append(' ').Append(Num(c.MinMeasurement)).Append('\n');
                    s.Append(c.Units).Append("\nIIR filter 50% last output\n");
                    s.Append(port.Name ?? "Default name").Append('\n');
                }
            }
            return s.ToString();
        }

        string Current()
        {
            List<string> values = new List<string>(), alarms = new List<string>();
            foreach (LoggerPort port in Ports)
                for (int i = 0; i < NumChannels; i++)
                {
                    LoggerChannel c = (port != null && i < port.Channels.Count) ? port.Channels[i] : null;
                    values.Add(c == null ? "" : Num(c.Current) + (c.Type == 'T' ? "C" : c.Type == 'H' ? "%" : "\""));
                    alarms.Add(c == null ? "" : (port.AlarmEnabled ? c.AlarmState(c.Current) : 'N').ToString());
                }
            return "T" + Clock.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "," + string.Join(",", values) + ","
                + string.Join(",", alarms) + "," + (BatteryLow ? "L" : "G") + "\n";
        }

        string AlarmInfo()
        {
            StringBuilder s = new StringBuilder("AC alarm " + (AcAlarmEnabled ? "enabled" : "disabled") + "\n");
            for (int p = 0; p < Ports.Count; p++)
            {
                LoggerPort port = Ports[p];
                s.Append("Port ").Append(p + 1).Append(": ");
                if (port == null) { s.Append("No data\n"); continue; }
                if (!port.AlarmEnabled) { s.Append("Disabled\n"); continue; }
                s.Append("close relay for ").Append(port.RelaySeconds).Append(" seconds\n");
                for (int i = 0; i < port.Channels.Count; i++)
                {
                    LoggerChannel c = port.Channels[i];
                    s.Append("Channel ").Append(i + 1).Append(": alarm if < ").Append(Num(c.LowLimit)).Append(" for ").Append(c.AlarmSeconds)
                     .Append(" seconds or > ").Append(Num(c.HighLimit)).Append(" for ").Append(c.AlarmSeconds).Append(" seconds\n");
                }
            }
            return s.ToString();
        }

        string DebugInfo()
        {
            StringBuilder s = new StringBuilder();
            s.Append("Clock ").Append(Clock.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append('\n');
            s.Append("Battery ").Append(BatteryLow ? "low" : "good").Append('\n');
            s.Append("Requests ").Append(Requests).Append('\n');
            s.Append("Reboots ").Append(Reboots).Append('\n');
            for (int p = 0; p < Ports.Count; p++)
                if (Ports[p] != null)
                    s.Append("Port ").Append(p + 1).Append(' ').Append(Ports[p].NumSamples).Append(" samples ").Append(Ports[p].Records.Count).Append(" records\n");
            return s.ToString();
        }

        string Reboot(string serial)
        {
            if (serial.Trim() != Convert.ToUInt32(SerialNumber).ToString().PadLeft(10, '0'))
                return "Wrong serial number\n";
            Reboots++;
            return "Rebooting to bootloader\n";
        }

        /// <summary>"N" + port digit + new name, ended by a newline; an empty or "Default name" resets it.</summary>
        string Rename(string request)
        {
            int number = request[0] - '0';
            if (number < 1 || number > Ports.Count || Ports[number - 1] == null)
                return "Bad port\n";
            string name = request.Substring(1).Split('\n')[0].Trim('\0', ' ', '\r');
            Ports[number - 1].Name = (name == "" || name == "Default name") ? null : name;
            return "OK\n";
        }

        /// <summary>
        /// "dPPMMDDYYhhmmssNNNNNN": the records of NNNNNN samples of port PP from the given time,
        /// with the events logged between them, then a checksum byte, as many zeros as a record
        /// has bytes, and a newline. The events after a block's last sample start the next block.
        /// Samples past the end of the log go out as missing samples.
        /// </summary>
        byte[] SampleData(string request)
        {
            int number = int.Parse(request.Substring(1, 2));
            LoggerPort port = Ports[number - 1];
            DateTime start = DateTime.ParseExact(request.Substring(3, 12), "MMddyyHHmmss", CultureInfo.InvariantCulture);
            int count = int.Parse(request.Substring(15, 6));
            int first = (int)Math.Round(start.Subtract(port.Start).TotalSeconds / port.StorePeriod);

            MemoryStream data = new MemoryStream();
            int sample = -1, sent = 0;
            foreach (short[] record in port.Records)
            {
                bool is_event = LoggerPort.IsEvent(record);
                if (!is_event) sample++;
                if (sample < first - 1 || (sample == first - 1 && !is_event)) continue;
                if (sent == count) break;
                if (!is_event) sent++;
                foreach (short code in record) { data.WriteByte((byte)(code >> 8)); data.WriteByte((byte)code); }
            }
            for (; sent < count; sent++)
            {
                for (int i = 1; i < port.Channels.Count; i++) { data.WriteByte(0); data.WriteByte(0); }
                data.WriteByte(unchecked((byte)(LoggerPort.NoSample >> 8))); data.WriteByte(unchecked((byte)LoggerPort.NoSample));
            }
            byte checksum = (byte)data.ToArray().Sum(b => (int)b);
            if (CorruptNextChecksums > 0) { CorruptNextChecksums--; checksum++; }
            data.WriteByte(checksum);
            for (int i = 0; i < port.Channels.Count * 2; i++) data.WriteByte(0);
            data.WriteByte((byte)'\n');
            return data.ToArray();
        }
    }

    /// <summary>
    /// Serves a logger over TCP: on a listening port, or on a connection it opens itself to a
    /// program that listens for loggers calling in.
    /// </summary>
    public class LoggerServer : IDisposable
    {
        private readonly Logger _logger;
        private TcpListener _listener;
        private readonly List<Socket> _sockets = new List<Socket>();
        private volatile bool _stopped;

        public LoggerServer(Logger logger) { _logger = logger; }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>The connections it is serving.</summary>
        public int Connections { get { lock (_sockets) return _sockets.Count; } }

        /// <summary>Listens on the address and port (0 picks a free port).</summary>
        public void Listen(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
            _listener.Start();
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (!_stopped)
                        Serve(_listener.AcceptSocket());
                }
                catch (Exception) { }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>Calls in to a program listening at host:port and answers it on that connection.</summary>
        public void CallIn(string host, int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(host, port);
            Serve(socket);
        }

        private void Serve(Socket socket)
        {
            lock (_sockets) _sockets.Add(socket);
            Thread thread = new Thread(() => Answer(socket));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Answer(Socket socket)
        {
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[4096];
            try
            {
                while (!_stopped)
                {
                    int end;
                    while ((end = HeaderEnd(received)) < 0)
                    {
                        int read = socket.Receive(buffer);
                        if (read <= 0) return;
                        received.AddRange(buffer.Take(read));
                    }
                    string request = Encoding.ASCII.GetString(received.Take(end).ToArray());
                    received.RemoveRange(0, end + 4);
                    int from = request.IndexOf('?') + 1, to = request.LastIndexOf(" HTTP/");
                    byte[] body = (from > 0 && to > from) ? _logger.Answer(request.Substring(from, to - from)) : null;
                    socket.Send(body == null ? Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n") : Chunked(body));
                }
            }
            catch (Exception) { }
            finally
            {
                lock (_sockets) _sockets.Remove(socket);
                socket.Close();
            }
        }

        static int HeaderEnd(List<byte> data)
        {
            for (int i = 0; i + 3 < data.Count; i++)
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n') return i;
            return -1;
        }

        /// <summary>A 116-byte header (the length the program's decoder expects) and the body in chunks.</summary>
        static byte[] Chunked(byte[] body)
        {
            string header = "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nTransfer-Encoding: chunked\r\nServer: logger\r\n";
            header += "X-Pad: " + new string('-', 116 - header.Length - 11) + "\r\n\r\n";
            MemoryStream reply = new MemoryStream();
            reply.Write(Encoding.ASCII.GetBytes(header), 0, header.Length);
            for (int offset = 0; offset < body.Length; offset += 0xFFF)
            {
                int size = Math.Min(0xFFF, body.Length - offset);
                byte[] line = Encoding.ASCII.GetBytes(size.ToString("X") + "\r\n");
                reply.Write(line, 0, line.Length);
                reply.Write(body, offset, size);
                reply.Write(new byte[] { (byte)'\r', (byte)'\n' }, 0, 2);
            }
            reply.Write(Encoding.ASCII.GetBytes("0\r\n\r\n"), 0, 5);
            return reply.ToArray();
        }

        public void Dispose()
        {
            _stopped = true;
            if (_listener != null) _listener.Stop();
            lock (_sockets)
                foreach (Socket socket in _sockets.ToArray())
                    try { socket.Close(); } catch { }
        }
    }
}
