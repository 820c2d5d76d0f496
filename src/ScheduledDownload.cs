using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace BranoRa
{
    /// <summary>
    /// Runs one download schedule. On each pass while its device is linked, it downloads the new
    /// data of the schedule's ports into its chart and the current readings, feeds the alarm and
    /// test records and the readings to the status fusion, saves the chart as a .txv file for the
    /// current period, signed as the signed-in user, and writes what it did to its event log.
    /// </summary>
    public class ScheduledDownload : StatusFusion
    {
        private static readonly Dictionary<int, ScheduledDownload> running = new Dictionary<int, ScheduledDownload>();

        private readonly int _schedule_id;
        private volatile bool _stop;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private string _filename;
        private List<List<Curve>> _curves;
        private readonly HashSet<string> _events_fed = new HashSet<string>();
        private bool _communicating = true;     // as last told to the status fusion

        /// <summary>
        /// Starts a runner for each schedule, and for each schedule added later; stops them as
        /// schedules are removed and at shutdown. Charts are made on the calling (window) thread.
        /// </summary>
        public static void StartAll()
        {
            foreach (DownloadSchedule schedule in DownloadDatabase.Instance.Schedules)
                Start(schedule.ID);
            DownloadDatabase.Instance.ScheduleAdded += (sender, dsid) => Start(dsid);
            DownloadDatabase.Instance.ScheduleRemoving += (sender, dsid) => Stop(dsid);
            BranoRaExit.AddCallback(delegate { List<int> ids; lock (running) ids = running.Keys.ToList(); foreach (int dsid in ids) Stop(dsid); });
        }

        private static void Start(int dsid)
        {
            DownloadSchedule schedule = DownloadDatabase.Instance.Get(dsid);
            if (schedule == null) return;
            ScheduledDownload runner = new ScheduledDownload(schedule);
            lock (running) running[dsid] = runner;
            new Thread(runner.Run) { Name = "Download Schedule " + dsid, IsBackground = true }.Start();
        }

        private static void Stop(int dsid)
        {
            ScheduledDownload runner;
            lock (running)
            {
                if (!running.TryGetValue(dsid, out runner)) return;
                running.Remove(dsid);
            }
            runner._stop = true;
            runner._wake.Set();
        }

        public ScheduledDownload(DownloadSchedule schedule)
            : base(schedule.DeviceDataID, new ChartData(Path.GetFileName(schedule.FilenameBase), 0, 0, 800, 500, true, ZedGraph.LegendPos.Bottom, Color.White), new BranoRaEventLog(500))
        {
            _schedule_id = schedule.ID;
        }

        /// <summary>
        /// The file of the period that time falls in: the base name with the day, the month, the
        /// half year or the year, e.g. "freezer_2026-12-14.txv", "freezer_2026-12.txv",
        /// "freezer_2026-H2.txv", "freezer_2026.txv".
        /// </summary>
        public static string PeriodFilename(string filename_base, DownloadSchedule.NewFileFrequencyEnum frequency, DateTime time)
        {
            string period;
            switch (frequency)
            {
                case DownloadSchedule.NewFileFrequencyEnum.DAILY: period = time.ToString("yyyy-MM-dd"); break;
                case DownloadSchedule.NewFileFrequencyEnum.MONTHLY: period = time.ToString("yyyy-MM"); break;
                case DownloadSchedule.NewFileFrequencyEnum.SEMI_ANNUALLY: period = time.Year + (time.Month <= 6 ? "-H1" : "-H2"); break;
                default: period = time.Year.ToString(); break;
            }
            return filename_base + "_" + period + ".txv";
        }

        /// <summary>The first moment of the period that time falls in.</summary>
        private static DateTime PeriodStart(DownloadSchedule.NewFileFrequencyEnum frequency, DateTime time)
        {
            switch (frequency)
            {
                case DownloadSchedule.NewFileFrequencyEnum.DAILY: return time.Date;
                case DownloadSchedule.NewFileFrequencyEnum.MONTHLY: return new DateTime(time.Year, time.Month, 1);
                case DownloadSchedule.NewFileFrequencyEnum.SEMI_ANNUALLY: return new DateTime(time.Year, time.Month <= 6 ? 1 : 7, 1);
                default: return new DateTime(time.Year, 1, 1);
            }
        }

        private void Run()
        {
            while (!_stop)
            {
                try
                {
                    Pass();
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry(DateTime.Now + ": " + e.Message);
                }
                _wake.WaitOne(Properties.Settings.Default.DownloadScheduleInterval * 1000);
            }
        }

        /// <summary>
        /// One pass of the schedule; returns the file it saved, or null.
        /// </summary>
        public string Pass()
        {
            DownloadSchedule schedule = DownloadDatabase.Instance.Get(_schedule_id);
            if (schedule == null) return null;
            string name = DeviceDatabase.Instance.DeviceName(DeviceDataID);
            if (DeviceLinkDatabase.Instance.Get(DeviceDataID) == null)
            {
                ReportCommunication(false);
                EventLog.WriteEntry(DateTime.Now + ": " + name + " is not connected.");
                return null;
            }

            // A new period starts a new file with only that period's data.
            DateTime now = DateTime.Now;
            string filename = PeriodFilename(schedule.FilenameBase, schedule.NewFileFrequency, now);
            if (filename != _filename)
            {
                while (Chart.CurveCount > 0)
                    Chart.RemoveCurve(0);
                _curves = null;
                _filename = filename;
            }

            bool current_done = false;
            for (int i = 0; i < schedule.Ports.Count; i++)
            {
                int port = schedule.Ports[i].Port;
                BranoRaDownloadAction action = new BranoRaDownloadAction(DeviceDataID, Chart);
                action.DownloadDeviceInfo = true;
                action.DownloadSensorInfoList = true;
                action.DownloadCurrent = !current_done;
                action.DownloadData = true;
                action.Port = port;
                action.Curves = _curves;
                action.SelectedStart = PeriodStart(schedule.NewFileFrequency, now);
                // From the newest sample already in the chart, so that there is always a sample to
                // download: an action that finds none takes the port's curves off the chart.
                Curve last = (_curves != null && _curves.Count > port && _curves[port] != null && _curves[port].Count > 0) ? _curves[port][0] : null;
                if (last != null && last.StartSet)
                    action.SelectedStart = last.End.AddSeconds(-last.SensorInfo.StorePeriod);
                action.SelectedLast = now;
                try { action.Execute(); }
                catch (Exception) { }   // a synchronous Execute rethrows what it keeps in Exception
                if (action.Exception != null)
                {
                    ReportCommunication(false);
                    EventLog.WriteEntry(DateTime.Now + ": Download from " + name + " failed: " + action.Exception.Message);
                    return null;
                }
                _curves = action.Curves;
                if (action.Current != null)
                {
                    AddNewCurrent(action.Current);
                    current_done = true;
                }
            }
            ReportCommunication(true);
            FeedEvents();

            string user, key;
            UserInfo.Instance.GetUserInfo(out user, out key);
            if (user.Length > 0)
                txv.write(Chart, filename, user, key);
            else
                txv.write(Chart, filename);
            EventLog.WriteEntry(DateTime.Now + ": Downloaded " + name + " and saved " + filename);
            return filename;
        }

        /// <summary>
        /// Tells the status fusion when the link is lost and when it comes back.
        /// </summary>
        private void ReportCommunication(bool okay)
        {
            if (okay != _communicating)
                AddCommunicationStatus(_communicating = okay);
        }

        /// <summary>
        /// Feeds each alarm and test record of the chart once; each curve of a sensor holds the
        /// same tests. A record's time is known to within a stored sample either side of it. The
        /// live alarm beside an alarm record is timed by the first reading that shows it, which a
        /// pass takes up to one schedule interval later, so an alarm record's window ends that much
        /// later.
        /// </summary>
        private void FeedEvents()
        {
            foreach (ChartDataSensorEnumerator device in Chart.TVs)
                foreach (ChartDataCurveEnumerator sensor in device)
                    foreach (ChartDataCurveSetEnumerator curve_set in sensor)
                        foreach (BranoRaItem item in curve_set)
                        {
                            BranoRaAsynchronousEvent record = item as BranoRaAsynchronousEvent;
                            if (record == null) continue;
                            int channel = record is BranoRaAlarmStart ? ((BranoRaAlarmStart)record).Channel : record is BranoRaAlarmEnd ? ((BranoRaAlarmEnd)record).Channel : -1;
                            if (!_events_fed.Add(record.GetType().Name + sensor.Port + " " + channel + " " + record.Time.Ticks)) continue;
                            if (record is BranoRaAlarmStart)
                                AddDownloadAlarm(record.Time.AddSeconds(-curve_set.StorePeriod), record.Time.AddSeconds(curve_set.StorePeriod + Properties.Settings.Default.DownloadScheduleInterval), sensor.Port, channel, AlarmLimit.NEITHER, true);
                            else if (record is BranoRaAlarmEnd)
                                AddDownloadAlarm(record.Time.AddSeconds(-curve_set.StorePeriod), record.Time.AddSeconds(curve_set.StorePeriod + Properties.Settings.Default.DownloadScheduleInterval), sensor.Port, channel, AlarmLimit.NEITHER, false);
                            else if (record is BranoRaTestStart)
                                AddDownloadTest(record.Time.AddSeconds(-curve_set.StorePeriod), record.Time.AddSeconds(curve_set.StorePeriod), sensor.Port, true);
                            else if (record is BranoRaTestEnd)
                                AddDownloadTest(record.Time.AddSeconds(-curve_set.StorePeriod), record.Time.AddSeconds(curve_set.StorePeriod), sensor.Port, false);
                        }
        }
    }
}
