using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LoggerStandIn;
using Xunit;

namespace BranoRa.Tests
{
    /// <summary>
    /// Automatic downloads and the device status window (jobs 13 and 16).
    /// </summary>
    public class ScheduleTests
    {
        [Fact]
        public void EachPeriodHasAFileOfItsOwn()
        {
            DateTime june = new DateTime(2026, 6, 30, 23, 59, 0), july = new DateTime(2026, 7, 1, 0, 1, 0);
            Assert.Equal("/data/fridge_2026-06-30.txv", ScheduledDownload.PeriodFilename("/data/fridge", DownloadSchedule.NewFileFrequencyEnum.DAILY, june));
            Assert.Equal("/data/fridge_2026-07.txv", ScheduledDownload.PeriodFilename("/data/fridge", DownloadSchedule.NewFileFrequencyEnum.MONTHLY, july));
            Assert.Equal("/data/fridge_2026-H1.txv", ScheduledDownload.PeriodFilename("/data/fridge", DownloadSchedule.NewFileFrequencyEnum.SEMI_ANNUALLY, june));
            Assert.Equal("/data/fridge_2026-H2.txv", ScheduledDownload.PeriodFilename("/data/fridge", DownloadSchedule.NewFileFrequencyEnum.SEMI_ANNUALLY, july));
            Assert.Equal("/data/fridge_2026.txv", ScheduledDownload.PeriodFilename("/data/fridge", DownloadSchedule.NewFileFrequencyEnum.ANNUALLY, july));
        }

        static int StatusEvents()
        {
            DeviceStatusWindow window = DeviceStatusWindow.Instance;
            TestProgram.WaitFor(() => window.IsHandleCreated, 10);
            return (int)window.Invoke(new Func<int>(() => ((ICollection)typeof(DeviceStatusWindow).GetField("all_events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window)).Count));
        }

        [Fact]
        public void PassSavesTodaysFileAndFeedsTheStatusWindow()
        {
            Logger logger;
            int id = TestProgram.LinkedLogger(out logger);
            string folder = Path.Combine(Path.GetTempPath(), "branora-schedule-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            DownloadSchedule schedule = new DownloadSchedule();
            schedule.DeviceDataID = id;
            schedule.FilenameBase = Path.Combine(folder, "logger");
            schedule.NewFileFrequency = DownloadSchedule.NewFileFrequencyEnum.DAILY;
            schedule.Ports.Add(new PortConfigurationElement(0));
            int dsid = DownloadDatabase.Instance.Add(schedule);
            try
            {
                int events = StatusEvents();
                ScheduledDownload runner = new ScheduledDownload(DownloadDatabase.Instance.Get(dsid));
                string file = runner.Pass();

                Assert.Equal(Path.Combine(folder, "logger_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txv"), file);
                ChartData saved = new ChartData("saved", 0, 0, 800, 600, true, ZedGraph.LegendPos.Bottom, System.Drawing.Color.White);
                txv.read(saved, file, "", "");
                Assert.Equal(new[] { "Test Logger Sensor 1 [Temperature]", "Test Logger Sensor 1 [Humidity]" }, saved.Curves.Select(c => c.Name).ToArray());
                Assert.True(saved.Curves[0].Start >= DateTime.Today);
                Assert.Contains(saved.Curves[0].Labels, l => l.Name == VerticalLine.alarm_start_label);
                Assert.True(StatusEvents() > events);     // the logged alarm, at least
                Assert.Contains(runner.EventLog.Entries, e => e.Contains("saved " + file));

                // A second pass adds only what is new to the same file.
                int points = saved.Curves[0].NumPoints;
                Assert.Equal(file, runner.Pass());
                ChartData again = new ChartData("again", 0, 0, 800, 600, true, ZedGraph.LegendPos.Bottom, System.Drawing.Color.White);
                txv.read(again, file, "", "");
                Assert.Equal(2, again.CurveCount);
                Assert.InRange(again.Curves[0].NumPoints, points, points + 2);

                // Reviewed alarms leave the overall status to a low battery.
                DeviceStatusWindow window = DeviceStatusWindow.Instance;
                window.Invoke(new MethodInvoker(() => typeof(DeviceStatusWindow).GetMethod("markAllReviewed_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { null, EventArgs.Empty })));
                Assert.Equal(DeviceStatusWindow.StatusAllEnum.OK, window.StatusAll);
                logger.BatteryLow = true;
                System.Threading.Thread.Sleep(11000);     // past the link's cache of current readings
                runner.Pass();
                Assert.True(TestProgram.WaitFor(() => window.StatusAll == DeviceStatusWindow.StatusAllEnum.LOW_BATTERY, 10));
            }
            finally
            {
                logger.BatteryLow = false;
                DownloadDatabase.Instance.Remove(dsid);
                Directory.Delete(folder, true);
            }
        }
    }
}
