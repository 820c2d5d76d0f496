using System;
using System.Collections;
using System.Collections.Generic;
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
        /// <summary>
        /// Reads a saved schedule in a fresh domain and returns its port numbers separated by
        /// spaces, for example "0 1" for a schedule of both sensors.
        /// </summary>
        public class ReloadProbe : MarshalByRefObject
        {
            public string Ports(int dsid)
            {
                DownloadDatabase.Instantiate();
                return string.Join(" ", DownloadDatabase.Instance.Get(dsid).Ports.Cast<PortConfigurationElement>().Select(p => p.Port));
            }
        }

        /// <summary>
        /// Set on first use and kept for the rest of the run; schedule_server is replaced when a
        /// test restarts the logger.
        /// </summary>
        private static Logger schedule_logger;
        private static LoggerServer schedule_server;
        private static int schedule_logger_id;

        /// <summary>
        /// A logger of its own at 127.0.0.7, named "Schedule Logger", whose clock runs behind its
        /// samples, so that it logs no sample by itself: each test stores the samples it needs. Its
        /// link keeps sensor info for a second, so that each pass sees what was stored before it.
        /// </summary>
        static int ScheduleLogger(out Logger logger)
        {
            TestProgram.Start();
            if (schedule_logger == null)
            {
                Logger created = Logger.Create(new[] { "TH", "TH" }, 2, 60);
                created.SerialNumber = "0000007003";
                created.ClockOffset = TimeSpan.FromMinutes(-10);
                foreach (LoggerPort port in created.Ports)
                    port.Start = port.Start.AddMinutes(-2);
                schedule_server = TestProgram.StartLogger(created, "127.0.0.7");
                // The previous InfoCacheTimeout is restored once the link exists. The one-second
                // value applies only while the scan links this logger.
                object cache = Properties.Settings.Default["InfoCacheTimeout"];
                Properties.Settings.Default["InfoCacheTimeout"] = 1.0;
                DevicePortRangesToScanDatabase.Instance.Add(new DeviceIPPortRange("127.0.0.7"));
                Assert.True(TestProgram.WaitFor(() => DeviceLinkDatabase.Instance.Get(new DeviceIPv4Port("127.0.0.7")) != null, 30));
                Properties.Settings.Default["InfoCacheTimeout"] = cache;
                DeviceData data = DeviceLinkDatabase.Instance.Get(new DeviceIPv4Port("127.0.0.7")).DeviceData;
                // The name lets the status window entries be found by their "Schedule Logger:"
                // prefix.
                data.Name = "Schedule Logger";
                schedule_logger_id = data.ID;
                schedule_logger = created;
            }
            logger = schedule_logger;
            return schedule_logger_id;
        }

        /// <summary>
        /// The file base ends in the number of ports, logger2 or logger1, so two schedules in one
        /// folder write different files. Returns the id the database gives the schedule.
        /// </summary>
        static int AddSchedule(int id, string folder, params int[] ports)
        {
            DownloadSchedule schedule = new DownloadSchedule();
            schedule.DeviceDataID = id;
            schedule.FilenameBase = Path.Combine(folder, "logger" + ports.Length);
            schedule.NewFileFrequency = DownloadSchedule.NewFileFrequencyEnum.DAILY;
            foreach (int port in ports)
                schedule.Ports.Add(new PortConfigurationElement(port));
            return DownloadDatabase.Instance.Add(schedule);
        }

        /// <summary>
        /// Stores one sample holding every channel's current value; callers hold logger.Sync.
        /// </summary>
        static void StoreSample(LoggerPort port)
        {
            port.Store(port.Channels.Select(c => c.Current).ToArray());
        }

        /// <summary>
        /// Counts TEST events for each sensor by their text prefix; index 0 is sensor 1, which is
        /// port 0.
        /// </summary>
        static int[] TestsBySensor(StatusFusion fusion)
        {
            string[] tests = fusion.GetEvents(new List<StatusFusion.EventType> { StatusFusion.EventType.TEST }).Select(e => e.EventString()).ToArray();
            return new[] { tests.Count(t => t.StartsWith("Test on sensor 1,")), tests.Count(t => t.StartsWith("Test on sensor 2,")) };
        }

        [Fact]
        public void ScheduleOfBothSensorsKeepsThemAndFeedsTheTestsOfEach()
        {
            Logger logger;
            int id = ScheduleLogger(out logger);
            string folder = Path.Combine(Path.GetTempPath(), "branora-schedule-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            int dsid = AddSchedule(id, folder, 0, 1);
            int other = AddSchedule(id, folder, 1);
            // Called first so that the window's handle exists before any pass feeds it.
            StatusEvents();
            try
            {
                // Saved again with the second schedule, the first keeps sensor 1 (port 0).
                Assert.Equal("0 1", TestProgram.InFreshDomain<ReloadProbe, string>(p => p.Ports(dsid)));

                ScheduledDownload runner = new ScheduledDownload(DownloadDatabase.Instance.Get(dsid));
                // The first pass must succeed, and it sets the baseline counts.
                Assert.NotNull(runner.Pass());
                int[] before = TestsBySensor(runner);
                // A test on both sensors; the records after a sensor's newest sample come with its
                // next sample, which sensor 1 logs a pass before sensor 2.
                lock (logger.Sync)
                {
                    logger.RunTest();
                    StoreSample(logger.Ports[0]);
                }
                // A pass after each stored sample collects that sensor's test records, so both
                // counts rise by one only after the second pass.
                runner.Pass();
                lock (logger.Sync) StoreSample(logger.Ports[1]);
                runner.Pass();
                Assert.Equal(new[] { before[0] + 1, before[1] + 1 }, TestsBySensor(runner));

                // A test end closes the open test of its own sensor, not a newer one of the other.
                MethodInfo feed = typeof(StatusFusion).GetMethod("AddDownloadTest", BindingFlags.NonPublic | BindingFlags.Instance);
                DateTime at = DateTime.Now;
                feed.Invoke(runner, new object[] { at, at, 0, true });
                feed.Invoke(runner, new object[] { at.AddMinutes(1), at.AddMinutes(1), 1, true });
                feed.Invoke(runner, new object[] { at.AddMinutes(2), at.AddMinutes(2), 0, false });
                string[] open = runner.GetEvents(new List<StatusFusion.EventType> { StatusFusion.EventType.TEST }).Where(e => !e.IsEnded).Select(e => e.EventString()).ToArray();
                Assert.StartsWith("Test on sensor 2,", Assert.Single(open));
            }
            finally
            {
                // The second schedule is removed before the first.
                DownloadDatabase.Instance.Remove(other);
                DownloadDatabase.Instance.Remove(dsid);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AlarmSeenLiveBesideItsLoggedStartIsListedOnce()
        {
            Logger logger;
            int id = ScheduleLogger(out logger);
            string folder = Path.Combine(Path.GetTempPath(), "branora-schedule-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            int dsid = AddSchedule(id, folder, 0);
            LoggerPort port = logger.Ports[0];
            // The clock offset and the normal reading are kept so that finally can put them back.
            TimeSpan offset = logger.ClockOffset;
            double normal = port.Channels[0].Current;
            try
            {
                // Six store periods earlier, so that the samples this test stores are all in the
                // past and leave the newest where it was.
                lock (logger.Sync)
                {
                    port.Start = port.Start.AddSeconds(-6 * port.StorePeriod);
                    StoreSample(port);
                }
                StatusEvents();
                ScheduledDownload runner = new ScheduledDownload(DownloadDatabase.Instance.Get(dsid));
                Assert.NotNull(runner.Pass());      // the first readings, which give no alarm a start
                // Baseline count before the alarm starts.
                int events = StatusEvents();

                // The alarm's start record, and then its end record, comes with the sample after
                // the one that starts or ends it; the reading that first shows the change live is
                // a pass later, more than a store period after that sample.
                foreach (double value in new[] { 40, normal })
                {
                    lock (logger.Sync)
                    {
                        port.Channels[0].Current = value;
                        StoreSample(port);
                        // Sets the logger's clock to one and a half store periods after its newest
                        // sample, which is 90 s after it with a 60 s period.
                        logger.ClockOffset = port.Last.AddSeconds(1.5 * port.StorePeriod) - DateTime.Now;
                        StoreSample(port);
                    }
                    System.Threading.Thread.Sleep(11000);     // past the link's cache of current readings
                    Assert.NotNull(runner.Pass());
                    // Exactly one more event: the alarm seen live and its logged record are listed
                    // once.
                    Assert.Equal(events + 1, StatusEvents());
                }
            }
            finally
            {
                lock (logger.Sync)
                {
                    // Stores a normal sample and restores the clock so that later tests see no
                    // open alarm.
                    port.Channels[0].Current = normal;
                    StoreSample(port);
                    logger.ClockOffset = offset;
                }
                DownloadDatabase.Instance.Remove(dsid);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Collects the text of every label in the control and in all nested controls, recursively.
        /// It reads controls, so the caller runs it on the UI thread through Invoke.
        /// </summary>
        static string[] Labels(Control control)
        {
            return control.Controls.OfType<Label>().Select(l => l.Text).Concat(control.Controls.Cast<Control>().SelectMany(Labels)).ToArray();
        }

        [Fact]
        public void LostCommunicationIsReportedOnceAndEndsWhenAPassSucceedsAgain()
        {
            Logger logger;
            int id = ScheduleLogger(out logger);
            string folder = Path.Combine(Path.GetTempPath(), "branora-schedule-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            int dsid = AddSchedule(id, folder, 0);
            // The filter that selects only lost-communication events.
            List<StatusFusion.EventType> lost = new List<StatusFusion.EventType> { StatusFusion.EventType.COMMUNICATION_LOST };
            DeviceStatusWindow window = DeviceStatusWindow.Instance;
            StatusEvents();
            try
            {
                ScheduledDownload runner = new ScheduledDownload(DownloadDatabase.Instance.Get(dsid));
                // Two successful passes must raise no lost-communication event.
                Assert.NotNull(runner.Pass());
                Assert.NotNull(runner.Pass());
                Assert.Empty(runner.GetEvents(lost));

                // Lost while the status window shows only new alarms, then back.
                window.SetFilter(DeviceStatusWindow.Filter.NEW_ALARMS);
                // Disposing the server cuts the logger off. Two failing passes return null and
                // must leave a single open event.
                schedule_server.Dispose();
                Assert.Null(runner.Pass());
                Assert.Null(runner.Pass());
                Assert.False(runner.GetEvents(lost).Single().IsEnded);
                // The same logger is restarted on the same address; the next successful pass must
                // end the event.
                schedule_server = TestProgram.StartLogger(logger, "127.0.0.7");
                Assert.True(TestProgram.WaitFor(() => runner.Pass() != null, 30));
                Assert.True(runner.GetEvents(lost).Single().IsEnded);

                // Shown again, the entry reads as ended.
                window.SetFilter(DeviceStatusWindow.Filter.ALL);
                // The labels are read on the window's thread through Invoke, and the entry is
                // found by the device name prefix.
                string[] entries = ((string[])window.Invoke(new Func<string[]>(() => Labels(window)))).Where(l => l.StartsWith("Schedule Logger: Communication lost")).ToArray();
                Assert.Contains("ended", Assert.Single(entries));
            }
            finally
            {
                // The filter is reset even if an assertion failed, so later tests see every entry.
                window.SetFilter(DeviceStatusWindow.Filter.ALL);
                DownloadDatabase.Instance.Remove(dsid);
                Directory.Delete(folder, true);
            }
        }
        [Fact]
        public void EachPeriodHasAFileOfItsOwn()
        {
            // The two times lie one minute before and one minute after midnight at the half-year
            // boundary. The first falls in the first half and its own day, the second in the
            // second half, its month and its year. The base gets an underscore, the period and
            // ".txv".
            DateTime june = new DateTime(2026, 6, 30, 23, 59, 0), july = new DateTime(2026, 7, 1, 0, 1, 0);
            Assert.Equal("/data/fridge_2026-06-30.txv", ScheduledDownload.PeriodFilename("/data/fridge", DownloadSchedule.NewFileFrequencyEnum.DAILY, june));
            Assert.Equal("/data/fridge_2026-07.txv", ScheduledDownload.PeriodFilename("/data/fridge", DownloadSchedule.NewFileFrequencyEnum.MONTHLY, july));
            Assert.Equal("/data/fridge_2026-H1.txv", ScheduledDownload.PeriodFilename("/data/fridge", DownloadSchedule.NewFileFrequencyEnum.SEMI_ANNUALLY, june));
            Assert.Equal("/data/fridge_2026-H2.txv", ScheduledDownload.PeriodFilename("/data/fridge", DownloadSchedule.NewFileFrequencyEnum.SEMI_ANNUALLY, july));
            Assert.Equal("/data/fridge_2026.txv", ScheduledDownload.PeriodFilename("/data/fridge", DownloadSchedule.NewFileFrequencyEnum.ANNUALLY, july));
        }

        /// <summary>
        /// Waits for the window handle, because Invoke needs one; the result of that wait is not
        /// checked. The private all_events collection is then read by reflection on the UI thread
        /// and its count returned.
        /// </summary>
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
            // This test uses the shared linked logger, not the schedule logger.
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
                // Pass returns the file it saved, named by today's date for a DAILY schedule.
                string file = runner.Pass();

                Assert.Equal(Path.Combine(folder, "logger_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txv"), file);
                ChartData saved = new ChartData("saved", 0, 0, 800, 600, true, ZedGraph.LegendPos.Bottom, System.Drawing.Color.White);
                txv.read(saved, file, "", "");
                Assert.Equal(new[] { "Test Logger Sensor 1 [Temperature]", "Test Logger Sensor 1 [Humidity]" }, saved.Curves.Select(c => c.Name).ToArray());
                // A daily file holds only today's data, so its first curve starts at or after
                // midnight.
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
                // The second pass may append at most two new points, since a store period can pass
                // between the two passes.
                Assert.InRange(again.Curves[0].NumPoints, points, points + 2);

                // Reviewed alarms leave the overall status to a low battery.
                DeviceStatusWindow window = DeviceStatusWindow.Instance;
                // The private markAllReviewed_Click is invoked on the UI thread with a null
                // sender, marking every event reviewed so that the overall status becomes OK.
                window.Invoke(new MethodInvoker(() => typeof(DeviceStatusWindow).GetMethod("markAllReviewed_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { null, EventArgs.Empty })));
                Assert.Equal(DeviceStatusWindow.StatusAllEnum.OK, window.StatusAll);
                logger.BatteryLow = true;
                System.Threading.Thread.Sleep(11000);     // past the link's cache of current readings
                runner.Pass();
                // After the cache expires and a pass reads the low battery, the window must show
                // LOW_BATTERY within the wait.
                Assert.True(TestProgram.WaitFor(() => window.StatusAll == DeviceStatusWindow.StatusAllEnum.LOW_BATTERY, 10));
            }
            finally
            {
                // The battery is reset even if an assertion failed, since the logger is shared.
                logger.BatteryLow = false;
                DownloadDatabase.Instance.Remove(dsid);
                Directory.Delete(folder, true);
            }
        }
    }
}
