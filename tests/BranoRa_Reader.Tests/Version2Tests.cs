/*
 * Drives the serial protocol class against a fake stream that replies as a V2 logger does. The
 * fake decodes each sent command and queues the matching reply on a worker thread, then raises the
 * data-received event. The read methods serve bytes from the same locked buffer. One test decodes
 * device info and a data block with alarm, test and door events. The other reads per-port sensor
 * info, both with and without the trailing name line that newer firmware adds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace BranoRa.Tests
{
    /// <summary>
    /// The serial (V2) protocol classes, below the serial port: a stream that answers as a V2
    /// logger sends its replies.
    /// </summary>
    public class Version2Tests
    {
        /// <summary>
        /// Answers "I\n" with the device info lines and "d..." with a block of the given records
        /// (one code per channel; events in the last, the alarm channel) framed as V2 sends it:
        /// '+', the records, a checksum, as many zeros as a record has bytes, "\r\n".
        /// </summary>
        class V2LoggerStream : BranoRaStream
        {
            /// <summary>
            /// Bytes already replied but not yet consumed; every access locks on the stream object,
            /// since replies arrive from pool threads.
            /// </summary>
            private readonly List<byte> received = new List<byte>();
            public short[][] Records;
            public string Firmware = "5.0.12", SensorInfo = "";
            public int Ports = 1;

            /// <summary>
            /// The serial port description only satisfies the base constructor; Open and Close do
            /// nothing, so no port is ever opened.
            /// </summary>
            public V2LoggerStream() : base(new DevicePort(DevicePort.ConnectionType.Serial, "COM9")) { }

            public override void Open() { }
            public override void Close() { }

            public override void Send(byte[] data, int size)
            {
                string command = Encoding.ASCII.GetString(data, 0, size);
                byte[] reply;
                // Commands are matched as whole strings, so any command other than "I\n" or "?\n"
                // gets a data block built from Records.
                if (command == "I\n")
                    reply = Encoding.ASCII.GetBytes("ThermaViewer2 " + Firmware + "\r\nSerial 0000004242\r\n" + Ports + " ports\r\n2 channels\r\n65536 bytes memory\r\n");
                else if (command == "?\n")
                    reply = Encoding.ASCII.GetBytes(SensorInfo.Replace("\n", "\r\n"));
                else
                {
                    // Each code is written high byte first. The checksum is the sum of all those
                    // bytes, cut to its low byte: bytes summing to 300 give a checksum of 44.
                    MemoryStream block = new MemoryStream();
                    block.WriteByte((byte)'+');
                    int checksum = 0;
                    foreach (short code in Records.SelectMany(r => r))
                    {
                        block.WriteByte((byte)(code >> 8));
                        block.WriteByte((byte)code);
                        checksum += (byte)(code >> 8) + (byte)code;
                    }
                    block.WriteByte((byte)checksum);
                    // The four zeros equal the byte count of one record of two 16-bit channels.
                    block.Write(new byte[] { 0, 0, 0, 0, (byte)'\r', (byte)'\n' }, 0, 6);
                    reply = block.ToArray();
                }
                // The reply is delayed by 50 ms and delivered on a pool thread, so the protocol
                // class must wait for data rather than find it already there.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Thread.Sleep(50);
                    lock (this) received.AddRange(reply);
                    RaiseDataReceivedComplete(this, reply, 0, reply.Length);
                });
            }

            public override int NumReceivable() { lock (this) return received.Count; }
            /// <summary>
            /// Receive peeks and then consumes, so bytes leave the buffer only after they are
            /// copied out.
            /// </summary>
            public override void Receive(byte[] data, int size) { Peek(data, size); Consume(size); }
            public override string Receive(int size) { byte[] data = new byte[size]; Receive(data, size); return Encoding.ASCII.GetString(data); }
            /// <summary>
            /// List.CopyTo throws if size is more than the bytes buffered, so callers must check
            /// NumReceivable first.
            /// </summary>
            public override void Peek(byte[] data, int size) { lock (this) received.CopyTo(0, data, 0, size); }
            public override void Consume(int size) { lock (this) received.RemoveRange(0, size); }
        }

        /// <summary>
        /// Maps −40…85 °C linearly onto −30000…30000, the same range the test's channel info
        /// declares. For example, 20 °C gives −30000 + 60/125 × 60000 = −1200.
        /// </summary>
        static short Code(double celsius) { return (short)Math.Round(-30000 + (celsius + 40) / 125 * 60000); }

        [Fact]
        public void DeviceInfoAndABlockWithAlarmAndTestEventsAreDecoded()
        {
            V2LoggerStream stream = new V2LoggerStream();
            DeviceComVersion2 com = new DeviceComVersion2(stream);
            DeviceInfo info = com.DownloadDeviceInfo();
            // The test expects the "ThermaViewer2" line to identify the device type. The channel
            // and memory lines supply NumChannels and MemorySize.
            Assert.Equal(DeviceType.TV2a, info.DeviceType);
            Assert.Equal("0000004242", info.SerialNumber);
            Assert.Equal(2, info.NumChannels);
            Assert.Equal(65536, info.MemorySize);

            DeviceSensorInfoList sensors = new DeviceSensorInfoList();
            // The sensor info is built by hand here, so DownloadData decodes codes with this range
            // and a 60 s store period.
            sensors.SensorInfo = new DeviceSensorInfo[] { new DeviceSensorInfo() };
            sensors[0].StorePeriod = 60;
            for (int c = 0; c < 2; c++)
                sensors[0].Channels.Add(new DeviceSensorChannelInfo { Bits = 16, Signed = true, MinCode = -30000, MaxCode = 30000, MinMeasurement = -40, MaxMeasurement = 85 });

            DateTime start = new DateTime(2026, 12, 1, 8, 0, 0);
            stream.Records = new[]
            {
                new[] { Code(20), Code(21) },
                new[] { (short)0, BranoRaAlarmStart.channel0 },
                new[] { Code(31), Code(32) },
                new[] { (short)0, BranoRaAlarmEnd.channel0 },
                new[] { (short)0, BranoRaTestEnd.Alarm },
                new[] { (short)0, BranoRaDoorOpen.Alarm },
                new[] { (short)0, BranoRaDoorClosed.Alarm },
                new[] { Code(22), Code(23) },
            };
            // A door event takes a sample's place in the count.
            DeviceSensorData data = com.DownloadData(null, 0, start, 5, info, sensors);

            // Framing items are left out. A sample is shown by its first channel's value, and each
            // event by its type and time.
            string[] items = data.Items.Where(i => !(i is BranoRaStartOfBlock || i is BranoRaChecksum || i is BranoRaEndOfBlock))
                .Select(i => i is BranoRaSample ? "sample " + ((BranoRaSample)i)[0].Value.ToString("0.0")
                           : i is BranoRaAsynchronousEvent ? i.GetType().Name + " " + ((BranoRaAsynchronousEvent)i).Time.ToString("HH:mm") : i.ToString()).ToArray();
            // Each sample's value equals the Celsius value given to Code, so decoding must undo
            // Code's mapping.
            Assert.Equal(new[] { "sample 20.0", "BranoRaAlarmStart 08:00", "sample 31.0", "BranoRaAlarmEnd 08:01", "BranoRaTestEnd 08:01",
                                 "BranoRaDoorOpen 08:02", "BranoRaDoorClosed 08:02", "sample 22.0" }, items);
            Assert.DoesNotContain(data.Items, i => i is BranoRaChecksumMismatch || i is BranoRaGarbageByte);
        }

        /// <summary>The "?" reply for one port; newer firmware ends it with the sensor's name.</summary>
        static string PortInfo(int port, string serial, string name)
        {
            // Each port block starts with its port number. The first date and time lines are the
            // ones the test expects as LastTime.
            string info = port + "\nSerial " + serial + "\n1 channels\nSampled every 10 seconds\nStored every 60 seconds\n12/01/26\n08:00:00\n11/30/26\n08:00:00\n"
                + "1T\nModel TH-2\n16 bits signed\n7530 85\n8AD0 -40\nC\n";
            return name == null ? info : info + name + " name\n";
        }

        [Fact]
        public void SensorInfoOfEachPortIsReadWithItsName()
        {
            // Newer firmware: each port ends with its name line.
            V2LoggerStream stream = new V2LoggerStream { Ports = 2, SensorInfo = PortInfo(1, "S1", "Cold Room") + PortInfo(2, "S2", "Default") };
            DeviceSensorInfoList sensors = new DeviceComVersion2(stream).DownloadSensorInfo();
            Assert.Equal(new[] { "S1", "S2" }, sensors.SensorInfo.Select(s => s.SerialNumber));
            Assert.Equal("Cold Room", sensors[0].SensorName);
            // The second port's LastTime shows that its date and time lines are parsed from its
            // own block.
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), sensors[1].LastTime);

            // Older firmware sends no name line: the second port still starts at its own number.
            stream = new V2LoggerStream { Ports = 2, Firmware = "5.0.11", SensorInfo = PortInfo(1, "S1", null) + PortInfo(2, "S2", null) };
            sensors = new DeviceComVersion2(stream).DownloadSensorInfo();
            Assert.Equal(new[] { "S1", "S2" }, sensors.SensorInfo.Select(s => s.SerialNumber));
            // The store period is still read from the "Stored every" line when no name line
            // follows.
            Assert.Equal(60, sensors[1].StorePeriod);
            Assert.Equal(-40, sensors[1].Channels[0].MinMeasurement);
        }
    }
}
