/*
 * Drives BranoRaDownloadAction and DeviceCom against a test logger linked by TestProgram, and
 * checks what arrives against the logger's own records. Samples and Events rebuild the expected
 * timeline from LoggerPort.Records. Each record that is not an event is one sample, timed at Start
 * plus StorePeriod times its index. Each event takes the time of the sample before it. The tests
 * cover full and ranged chart downloads, device and alarm info, renaming a sensor, checksum
 * retries, samples past the log, aborting a running download and decoding a 64 KiB HTTP chunk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LoggerStandIn;
using Xunit;

namespace BranoRa.Tests
{
    /// <summary>
    /// Downloading logs and reading a logger (jobs 5 to 9), through the program's own download
    /// action and device link to the stand-in logger.
    /// </summary>
    public class DownloadTests
    {
        static ChartData NewChart()
        {
            return new ChartData("test", 0, 0, 800, 600, true, ZedGraph.LegendPos.Bottom, Color.White);
        }

        /// <summary>
        /// Every action asks for device info and the sensor list; each test then sets the data
        /// flags it needs.
        /// </summary>
        static BranoRaDownloadAction Action(int id, ChartData chart)
        {
            BranoRaDownloadAction action = new BranoRaDownloadAction(id, chart);
            action.DownloadDeviceInfo = true;
            action.DownloadSensorInfoList = true;
            return action;
        }

        /// <summary>The samples of a logger port: time and value of each channel.</summary>
        static List<Tuple<DateTime, double[]>> Samples(LoggerPort port)
        {
            // samples.Count is read before each Add, so it is the index of the record being added.
            // With Start at noon and StorePeriod 60, the third sample is at 12:02. The long cast
            // keeps the product in 64 bits, and each code is converted by the FromCode of its
            // channel.
            List<Tuple<DateTime, double[]>> samples = new List<Tuple<DateTime, double[]>>();
            foreach (short[] record in port.Records.Where(r => !LoggerPort.IsEvent(r)))
                samples.Add(Tuple.Create(port.Start.AddSeconds((long)port.StorePeriod * samples.Count),
                    record.Select((code, i) => port.Channels[i].FromCode(code)).ToArray()));
            return samples;
        }

        /// <summary>Each event of a port with the time of the sample it follows.</summary>
        static List<Tuple<short, DateTime>> Events(LoggerPort port)
        {
            // sample starts at -1, so an event before any sample gets Start minus one period and
            // an event after the first sample gets Start. The event code is the last element of
            // the record.
            List<Tuple<short, DateTime>> events = new List<Tuple<short, DateTime>>();
            int sample = -1;
            foreach (short[] record in port.Records)
                if (LoggerPort.IsEvent(record))
                    events.Add(Tuple.Create(record[record.Length - 1], port.Start.AddSeconds((long)port.StorePeriod * sample)));
                else
                    sample++;
            return events;
        }

        [Fact]
        public void DownloadAllDataPutsEveryPortsSamplesAndEventsInTheChart()
        {
            Logger logger;
            int id = TestProgram.LinkedLogger(out logger);
            ChartData chart = NewChart();
            BranoRaDownloadAction action = Action(id, chart);
            action.DownloadAllData = true;
            action.Execute();
            Assert.Null(action.Exception);

            Assert.Equal(new[] { "Test Logger Sensor 1 [Temperature]", "Test Logger Sensor 1 [Humidity]", "Test Logger Sensor 2 [Temperature]", "Test Logger Sensor 2 [Humidity]" },
                chart.Curves.Select(c => c.Name).ToArray());
            for (int p = 0; p < 2; p++)
            {
                LoggerPort port = logger.Ports[p];
                List<Tuple<DateTime, double[]>> samples = Samples(port);
                // Port p's temperature curve sits at index 2*p, as the order of the names checked
                // above shows.
                Curve curve = chart.Curves[2 * p];
                double[] values = curve.Cast<BranoRaItem>().OfType<BranoRaValue>().Select(v => v.Value).ToArray();
                // The action downloads what the logger held when it asked for its sensor info.
                Assert.InRange(values.Length, samples.Count - 2, samples.Count);
                for (int i = 0; i < values.Length; i++)
                    Assert.Equal(samples[i].Item2[0], values[i], 2);
                Assert.Equal(port.Start, curve.Start);

                // Alarm starts and ends of the temperature channel, and the test, as vertical lines
                // (events after the newest sample come with the next block the logger sends).
                var expected = Events(port).Where(e => e.Item1 != LoggerPort.AlarmStart[1] && e.Item1 != LoggerPort.AlarmEnd[1] && e.Item2 < samples[values.Length - 1].Item1)
                    .Select(e => (e.Item1 == LoggerPort.TestStart ? VerticalLine.test_start_label : e.Item1 == LoggerPort.TestEnd ? VerticalLine.test_end_label
                                 : e.Item1 == LoggerPort.AlarmStart[0] ? VerticalLine.alarm_start_label : VerticalLine.alarm_end_label) + " " + e.Item2.Ticks).ToArray();
                // These two checks make sure the log holds both an alarm start and a test start,
                // so the exact comparison below cannot pass on an empty list.
                Assert.Contains(expected, e => e.StartsWith(VerticalLine.alarm_start_label));
                Assert.Contains(expected, e => e.StartsWith(VerticalLine.test_start_label));
                // Labels must match in order, by name and by X taken as whole ticks.
                Assert.Equal(expected, curve.Labels.Select(l => l.Name + " " + (long)l.X).ToArray());
            }
        }

        [Fact]
        public void DownloadOfATimeRangeFromOnePortTakesOnlyThoseSamples()
        {
            Logger logger;
            int id = TestProgram.LinkedLogger(out logger);
            LoggerPort port = logger.Ports[1];
            ChartData chart = NewChart();
            BranoRaDownloadAction action = Action(id, chart);
            action.DownloadData = true;
            action.Port = 1;
            action.SelectedStart = port.Start.AddSeconds(100 * 60 - 30);   // rounded up to sample 100
            action.SelectedLast = port.Start.AddSeconds(200 * 60 + 30);    // rounded down to sample 200
            action.Execute();
            Assert.Null(action.Exception);

            Assert.Equal(new[] { "Test Logger Sensor 2 [Temperature]", "Test Logger Sensor 2 [Humidity]" }, chart.Curves.Select(c => c.Name).ToArray());
            double[] values = chart.Curves[1].Cast<BranoRaItem>().OfType<BranoRaValue>().Select(v => v.Value).ToArray();
            List<Tuple<DateTime, double[]>> samples = Samples(port);
            // Samples 100 to 200 inclusive make 101 values, and the curve starts at the time of
            // sample 100.
            Assert.Equal(101, values.Length);
            Assert.Equal(samples[100].Item1, chart.Curves[1].Start);
            for (int i = 0; i < values.Length; i++)
                Assert.Equal(samples[100 + i].Item2[1], values[i], 2);
        }

        [Fact]
        public void DeviceInformationAlarmSettingsAndRebootComeFromTheLogger()
        {
            Logger logger;
            int id = TestProgram.LinkedLogger(out logger);
            lock (logger.Sync)
            {
                logger.Ports[0].Channels[0].Current = 31.5;
                logger.Ports[1].Channels[1].Current = 55.25;
            }
            // The chart is null because these requests fill the action's own fields, not a chart.
            BranoRaDownloadAction action = Action(id, null);
            action.DownloadCurrent = true;
            action.DownloadDebugInfo = true;
            action.DownloadAlarmInfo = true;
            action.Execute();
            Assert.Null(action.Exception);

            Assert.Equal(logger.SerialNumber, action.DeviceInfo.SerialNumber);
            Assert.Equal(DeviceType.TV2a, action.DeviceInfo.DeviceType);
            Assert.Equal(2, action.DeviceInfo.NumPorts);
            Assert.Equal(60, action.SensorInfoList[1].StorePeriod);
            Assert.Equal(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY, action.SensorInfoList[1].Channels[1].ChannelType);
            Assert.Equal(logger.Ports[1].Start, action.SensorInfoList[1].StartTime);
            Assert.Equal(logger.Ports[1].Calibrated, action.SensorInfoList[1].Calibrated);

            Assert.Equal(31.5, action.Current.GetValue(0, 0).Value, 3);
            Assert.Equal(AlarmLimit.HIGH, action.Current.GetValue(0, 0).Alarm);
            Assert.Equal(55.25, action.Current.GetValue(1, 1).Value, 3);
            Assert.Equal(AlarmLimit.NEITHER, action.Current.GetValue(1, 1).Alarm);
            Assert.Equal(DeviceCurrent.BatteryState.GOOD, action.Current.Battery);
            Assert.Contains("Requests", action.DebugInfo.Info);

            Assert.True(action.AlarmInfo.Known);
            DeviceAlarmInfo.ChannelData limits = action.AlarmInfo.SensorDataList[0].ChannelDataList[0];
            Assert.Equal(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE, limits.ChannelType);
            Assert.Equal(logger.Ports[0].Channels[0].LowLimit, limits.MinLimit, 3);
            Assert.Equal(logger.Ports[0].Channels[0].HighLimit, limits.MaxLimit, 3);

            lock (logger.Sync)
            {
                logger.Ports[0].Channels[0].Current = 21.5;
                logger.Ports[1].Channels[1].Current = 45;
            }

            // This action only asks for a reboot; the logger's reboot count must rise by exactly
            // one.
            int reboots = logger.Reboots;
            BranoRaDownloadAction reboot = new BranoRaDownloadAction(id, null);
            reboot.RebootToBootloader = true;
            reboot.Execute();
            Assert.Null(reboot.Exception);
            Assert.Equal(reboots + 1, logger.Reboots);
        }

        static DeviceCom Connect()
        {
            return DeviceComFactory.GetDeviceCom(new BranoRaIPPortStream(new DeviceIPv4Port("127.0.0.5"), null));
        }

        [Fact]
        public void RenamedSensorComesBackInTheSensorInfo()
        {
            Logger logger;
            TestProgram.LinkedLogger(out logger);
            // The sensor number is passed as a character, and '2' names port 1.
            Connect().UpdateSensorInfo('2', "Cold room shelf");
            Assert.Equal("Cold room shelf", logger.Ports[1].Name);
            Assert.Equal("Cold room shelf", Connect().DownloadSensorInfo()[1].SensorName);

            // An empty name clears the logger's name to null, while the sensor info reports it as
            // an empty string.
            Connect().UpdateSensorInfo('2', "");
            Assert.Null(logger.Ports[1].Name);
            Assert.Equal("", Connect().DownloadSensorInfo()[1].SensorName);
        }

        [Fact]
        public void BadChecksumIsRequestedAgainAndSamplesPastTheLogAreMissing()
        {
            Logger logger;
            TestProgram.LinkedLogger(out logger);
            LoggerPort port = logger.Ports[0];
            DeviceCom com = Connect();
            DeviceInfo info = com.DownloadDeviceInfo();
            DeviceSensorInfoList sensors = com.DownloadSensorInfo();
            // Asked counts the logger's requests by command letter; the 'd' count before the
            // download is the baseline.
            int requests = logger.Asked['d'];

            // Two corrupt replies: the block is asked for again and arrives whole.
            logger.CorruptNextChecksums = 2;
            // Asks for 20 samples starting at sample 10 of port 0. Two corrupt replies plus the
            // good one make three 'd' requests.
            DeviceSensorData data = com.DownloadData(null, 0, port.Start.AddSeconds(60 * 10), 20, info, sensors);
            Assert.Equal(3, logger.Asked['d'] - requests);
            Assert.Equal(20, data.Items.OfType<BranoRaSample>().Count());
            Assert.DoesNotContain(data.Items, item => item is BranoRaChecksumMismatch);
            Assert.Equal(Samples(port)[10].Item2[0], data.Items.OfType<BranoRaSample>().First()[0].Value, 2);

            // Samples asked for past the end of the log come as missing samples.
            int stored = port.NumSamples;
            // Asks for 5 samples starting two before the stored count. Two or three of them lie
            // past the log, depending on whether the logger stores one more sample in the
            // meantime.
            data = com.DownloadData(null, 0, port.Start.AddSeconds(60L * (stored - 2)), 5, info, sensors);
            Assert.InRange(data.Items.OfType<BranoRaMissingSample>().Count(), 2, 3);

            // A checksum that stays wrong ends the download with the mismatch noted.
            logger.CorruptNextChecksums = 10;
            data = com.DownloadData(null, 0, port.Start, 10, info, sensors);
            // Reset at once so that later requests get valid checksums again.
            logger.CorruptNextChecksums = 0;
            Assert.Contains(data.Items, item => item is BranoRaChecksumMismatch);
        }

        [Fact]
        public void AbortThatWaitsForTheDownloadReturnsOnceItEnds()
        {
            Logger logger;
            int id = TestProgram.LinkedLogger(out logger);
            ChartData chart = NewChart();
            BranoRaDownloadAction action = Action(id, chart);
            action.DownloadAllData = true;
            // BeginExecute runs the download in the background. The abort runs on its own task so
            // that a hang shows as the 3000 ms Wait failing rather than blocking the test.
            action.BeginExecute(null);
            Assert.True(TestProgram.WaitFor(() => BranoRaDownloadActionList.Instance.DownloadInProgress(id, chart), 10));
            // With false as the last argument the test expects AbortDownloads to return only after
            // the download has ended, since DownloadInProgress must be false right after.
            System.Threading.Tasks.Task abort = System.Threading.Tasks.Task.Run(() => BranoRaDownloadActionList.Instance.AbortDownloads(id, chart, false));
            Assert.True(abort.Wait(3000));
            Assert.False(BranoRaDownloadActionList.Instance.DownloadInProgress(id, chart));
        }

        [Fact]
        public void ChunkOfSixtyFourKilobytesIsDecoded()
        {
            HTTPDecoder decoder = new HTTPDecoder();
            int decoded = 0;
            decoder.Decoded += (data, offset, size) => decoded += size;
            string header = "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n";
            // The chunk size "10000" is hexadecimal, so the chunk holds 0x10000 = 65536 bytes; the
            // "0" chunk that follows ends the body.
            byte[] reply = System.Text.Encoding.ASCII.GetBytes(header + "10000\r\n" + new string('x', 0x10000) + "\r\n0\r\n\r\n");
            decoder.Received(reply, 0, reply.Length);
            Assert.Equal(0x10000, decoded);
        }
    }
}
