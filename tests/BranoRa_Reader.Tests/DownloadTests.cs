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
            List<Tuple<DateTime, double[]>> samples = new List<Tuple<DateTime, double[]>>();
            foreach (short[] record in port.Records.Where(r => !LoggerPort.IsEvent(r)))
                samples.Add(Tuple.Create(port.Start.AddSeconds((long)port.StorePeriod * samples.Count),
                    record.Select((code, i) => port.Channels[i].FromCode(code)).ToArray()));
            return samples;
        }

        /// <summary>Each event of a port with the time of the sample it follows.</summary>
        static List<Tuple<short, DateTime>> Events(LoggerPort port)
        {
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
                Curve curve = chart.Curves[2 * p];
                double[] values = curve.Cast<BranoRaItem>().OfType<BranoRaValue>().Select(v => v.Value).ToArray();
                // The action downloads what the logger held when it asked for its sensor info.
                Assert.InRange(values.Length, samples.Count - 2, samples.Count);
                for (int i = 0; i < values.Length; i++)
                    Assert.Equal(samples[i].Item2[0], values[i], 2);
                Assert.Equal(port.Start, curve.Start);

                // Alarm starts and ends of the temperature channel, and the test, as vertical lines.
                var expected = Events(port).Where(e => e.Item1 != LoggerPort.AlarmStart[1] && e.Item1 != LoggerPort.AlarmEnd[1] && e.Item2 <= samples[values.Length - 1].Item1)
                    .Select(e => (e.Item1 == LoggerPort.TestStart ? VerticalLine.test_start_label : e.Item1 == LoggerPort.TestEnd ? VerticalLine.test_end_label
                                 : e.Item1 == LoggerPort.AlarmStart[0] ? VerticalLine.alarm_start_label : VerticalLine.alarm_end_label) + " " + e.Item2.Ticks).ToArray();
                Assert.Contains(expected, e => e.StartsWith(VerticalLine.alarm_start_label));
                Assert.Contains(expected, e => e.StartsWith(VerticalLine.test_start_label));
                Assert.Equal(expected, curve.Labels.Select(l => l.Name + " " + (long)l.X).ToArray());
            }
        }
    }
}
