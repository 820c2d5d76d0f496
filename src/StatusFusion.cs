/*
 * Merges the status events of one device into per-type lists for display and alerting. The event
 * kinds are alarms seen in live current readings, alarms rebuilt from downloaded log records,
 * tests, low battery and lost communication. AddNewCurrent, AddDownloadAlarm, AddDownloadTest and
 * AddCommunicationStatus feed data in, and each new or changed event is pushed to
 * DeviceStatusWindow; each alarm that enters the shown alarm list also queues an email alert. A
 * downloaded alarm, whose start and end are known only as time ranges, is linked to live alarms on
 * the same port and channel that could be the same occurrence, and it is shown only while it has
 * no such candidate and no confirmed match. Events removed through RemoveEvent while still open
 * are parked in zombie lists and come back when they are next updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoRa {
    public class StatusFusion {
        /// <summary>
        /// Live alarms indexed as [port][channel], each inner list in creation order; AddAlarm
        /// grows the outer lists on demand, so a missing index means no alarm was ever filed there.
        /// </summary>
        private List<List<List<Alarm>>>       _alarm;
        /// <summary>
        /// Downloaded alarms in the same [port][channel] layout, kept here even while matched or
        /// hidden so that later end records and current readings can still find them.
        /// </summary>
        private List<List<List <DownloadAlarm>>>  _download_alarm;
        /// <summary>
        /// Alarms currently shown: every live alarm plus each downloaded alarm with neither a
        /// candidate nor a match, inserted in start order by AddAllAlarm, with unknown-start
        /// entries appended at the end.
        /// </summary>
        private List<CommonAlarm>             _all_alarm;
        /// <summary>
        /// Tests, low-battery and lost-communication periods currently shown, each list ordered by
        /// start at insertion time.
        /// </summary>
        private List<Test>                    _test;
        private List<BatteryLow>              _battery_low;
        private List<CommunicationLost>       _communication_lost;


        /// <summary>
        /// Events removed by RemoveEvent while still open; the matching Update method moves one
        /// back into its shown list when it changes, so a dismissed ongoing event reappears once it
        /// ends.
        /// </summary>
        private List<CommonAlarm>             _all_alarm_zombie;
        private List<Test>                    _test_zombie;
        private List<BatteryLow>              _battery_low_zombie;
        private List<CommunicationLost>       _communication_lost_zombie;


        /// <summary>
        /// Taken only by GetEvents and RemoveEvent.
        /// </summary>
        private object                          _sync;             
        /// <summary>
        /// Time of the latest current reading, from the device clock when known; year 1 means no
        /// reading yet, and that is earlier than any end time after year 1, so no presumptive
        /// matching happens before the first reading.
        /// </summary>
        private DateTime                        _last_current_update;
        private int                           _device_id;
        private ChartData                       _chart;
        private BranoRaEventLog                   _event_log;

        
        /// <summary>
        /// Selects which lists GetEvents returns.
        /// </summary>
        public enum EventType {
            ALARM,
            TEST,
            COMMUNICATION_LOST,
            BATTERY_LOW
        };
        /// <summary>
        /// Base of every event; StartKnown and IsEnded say which of the subclass's start and end
        /// fields hold data, and CompareTo reads only those.
        /// </summary>
        public abstract class CommonEvent : IComparable<CommonEvent> {
            public bool IsNew;
            public bool StartKnown;
            public bool IsEnded;
            public CommonEvent() {
                IsNew = true;
                StartKnown = false;
                IsEnded = false;
            }

            public abstract string   EventString();
            public abstract void        AddAlert(int device_id);
            public abstract DateTime    StartForSorting();
            public abstract DateTime    EndForSorting();

            // Compare to: ascending order
            public int CompareTo(CommonEvent other) {
                // A null other sorts before this event.
                if (other == null) return 1;

                // Known starts take precedence, then known ends; for a DownloadAlarm the start
                // used is EarliestStart and the end is LatestEnd.
                if (StartKnown && other.StartKnown) return StartForSorting().CompareTo(other.StartForSorting());
                if (IsEnded    && other.IsEnded)    return EndForSorting().CompareTo(other.EndForSorting());
                // Reached only when one side has just a start and the other just an end. Example:
                // this event started at 10:00 and is still open, the other has an unknown start
                // and ended at 09:00, so this one sorts after.
                if (StartKnown && other.IsEnded)    return StartForSorting().CompareTo(other.EndForSorting());
                if (IsEnded    && other.StartKnown) return EndForSorting().CompareTo(other.StartForSorting());
                // No comparable time, for example both open with unknown start, so they compare
                // equal.
                return 0;
            }
        }
        /// <summary>
        /// Fields shared by live and downloaded alarms; Port and Channel index the [port][channel]
        /// grids and Limit records which side of the limit was violated.
        /// </summary>
        private abstract class CommonAlarm : CommonEvent {
            public int Port;
            public int Channel;
            public AlarmLimit Limit;
            public CommonAlarm(int port, int channel, AlarmLimit limit) {
                Port = port;
                Channel = channel;
                Limit = limit;
            }
        }
        /// <summary>
        /// Alarm seen in live current readings, with exact Start and End from the reading clock;
        /// MatchingDownloadAlarm is set once a downloaded record is confirmed as the same
        /// occurrence, and PossibleMatchingDownloadAlarms holds records that still could be.
        /// </summary>
        private class Alarm : CommonAlarm {
            public DateTime Start;
            public DateTime End;
            public DownloadAlarm MatchingDownloadAlarm;
            public List<DownloadAlarm> PossibleMatchingDownloadAlarms;
            public Alarm(int port, int channel, AlarmLimit limit) : base(port, channel, limit) {
                MatchingDownloadAlarm = null;
                PossibleMatchingDownloadAlarms = new List<DownloadAlarm>();
            }
            public override string EventString() {
                // Ports are stored zero-based and shown one-based, so Port 0 with a HIGH limit
                // reads as High alarm on sensor 1, followed by the start.
                string ret = "alarm on sensor " + (Port + 1).ToString() + ", ";
                if (Limit == AlarmLimit.HIGH) ret = "High " + ret;
                else if (Limit == AlarmLimit.LOW) ret = "Low " + ret;
                // Without a known start the text says start unknown; the end part is added only
                // once the alarm has ended.
                if (StartKnown) ret = ret + "started " + Start.ToShortDateString() + " " + Start.ToShortTimeString();
                else ret = ret + "start unknown";
                if (IsEnded) ret = ret + ", ended " + End.ToShortDateString() + " " + End.ToShortTimeString();
                return ret;
            }
            /// <summary>
            /// Queues an email alarm alert; an exact time is sent as a range whose two bounds are
            /// the same instant, and UNKNOWN marks a start or end that is not yet known. The device
            /// name is added only when the database lookup finds the device.
            /// </summary>
            public override void AddAlert(int device_id) {
                DeviceData dd = DeviceDatabase.Instance.Get(device_id);
                string msg = "BranoRa detected a new alarm during auto-download: ";
                if (dd != null) msg += dd.Name + ".";
                EmailAlertAlarmQueue.TimeType start_type = EmailAlertAlarmQueue.TimeType.UNKNOWN;
                if (StartKnown) start_type = EmailAlertAlarmQueue.TimeType.EXACT;
                EmailAlertAlarmQueue.TimeType end_type = EmailAlertAlarmQueue.TimeType.UNKNOWN;
                if (IsEnded) end_type = EmailAlertAlarmQueue.TimeType.EXACT;
                string summary = "Alarm";
                if (dd != null) summary = summary + " on " + dd.Name;
                // The summary shows Port as stored, without the one-based shift that EventString
                // applies.
                summary = summary + " on port " + Port.ToString();

                EmailAlertAlarmQueue.AddMessage(
                    summary, msg, device_id, Port, Channel, Limit, start_type, Start, Start, end_type, End, End);
            }
            /// <summary>
            /// Sorting uses the exact times.
            /// </summary>
            public override DateTime StartForSorting() {
                return Start;
            }
            public override DateTime EndForSorting() {
                return End;
            }
        }
        /// <summary>
        /// Alarm rebuilt from a downloaded log record, where the start and the end are each only
        /// known to lie between an earliest and a latest time; its matching links mirror those on
        /// Alarm.
        /// </summary>
        private class DownloadAlarm : CommonAlarm {
            public DateTime EarliestStart;
            public DateTime LatestStart;
            public DateTime EarliestEnd;
            public DateTime LatestEnd;
            public Alarm MatchingAlarm;
            public List<Alarm> PossibleMatchingAlarms;
            public DownloadAlarm(int port, int channel, AlarmLimit limit) : base(port, channel, limit) {
                MatchingAlarm = null;
                PossibleMatchingAlarms = new List<Alarm>();
            }
            public override string EventString() {
                string ret = "Alarm on sensor " + (Port + 1).ToString() + ", ";
                // Unlike Alarm, the limit side is described after the sensor, as High limit
                // violated.
                if (Limit == AlarmLimit.HIGH) ret += "High limit violated, ";
                else if (Limit == AlarmLimit.LOW) ret += "Low limit violated, ";
                if (StartKnown) ret = ret + "started between " + EarliestStart.ToShortDateString() + " " + EarliestStart.ToShortTimeString() + " and " +
                    LatestStart.ToShortDateString() + " " + LatestStart.ToShortTimeString();
                else ret = ret + "start unknown";
                if (IsEnded) ret = ret + ", ended between " + EarliestEnd.ToShortDateString() + " " + EarliestEnd.ToShortTimeString() + " and " +
                    LatestEnd.ToShortDateString() + " " + LatestEnd.ToShortTimeString();
                return ret;
            }
            /// <summary>
            /// Same alert as Alarm.AddAlert, but both times are sent as RANGE with their earliest
            /// and latest bounds.
            /// </summary>
            public override void AddAlert(int device_id) {
                DeviceData dd = DeviceDatabase.Instance.Get(device_id);
                string msg = "BranoRa detected a new alarm during auto-download: ";
                if (dd != null) msg += dd.Name + ".";
                EmailAlertAlarmQueue.TimeType start_type = EmailAlertAlarmQueue.TimeType.UNKNOWN;
                if (StartKnown) start_type = EmailAlertAlarmQueue.TimeType.RANGE;
                EmailAlertAlarmQueue.TimeType end_type = EmailAlertAlarmQueue.TimeType.UNKNOWN;
                if (IsEnded) end_type = EmailAlertAlarmQueue.TimeType.RANGE;
                string summary = "Alarm"; 
                if (dd != null) summary = summary + " on " + dd.Name;
                summary = summary + " on port " + Port.ToString();

                EmailAlertAlarmQueue.AddMessage(
                    summary, msg, device_id, Port, Channel, Limit, start_type, EarliestStart, LatestStart, end_type, EarliestEnd, LatestEnd);
            }
            /// <summary>
            /// Sorts by the outer bounds of the ranges, the earliest possible start and the latest
            /// possible end.
            /// </summary>
            public override DateTime StartForSorting() {
                return EarliestStart;
            }
            public override DateTime EndForSorting() {
                return LatestEnd;
            }
        }
        /// <summary>
        /// Sensor test known only from downloaded records, with ranged start and end like
        /// DownloadAlarm; it is never matched against live readings.
        /// </summary>
        private class Test : CommonEvent {
            public int Port;
            public DateTime EarliestStart;
            public DateTime LatestStart;
            public DateTime EarliestEnd;
            public DateTime LatestEnd;
            public Test(int port) {
                Port = port;
            }
            public override string EventString() {
                string ret = "Test on sensor " + (Port + 1).ToString() + ", ";
                if (StartKnown) ret = ret + "started between " + EarliestStart.ToShortDateString() + " " + EarliestStart.ToShortTimeString() + " and " +
                    LatestStart.ToShortDateString() + " " + LatestStart.ToShortTimeString() + ", ";
                else ret = ret + "start unknown";
                if (IsEnded) ret = ret + ", ended between " + EarliestEnd.ToShortDateString() + " " + EarliestEnd.ToShortTimeString() + " and " +
                    LatestEnd.ToShortDateString() + " " + LatestEnd.ToShortTimeString();
                return ret;
            }
            /// <summary>
            /// Builds a one-based sensor summary and a message with the time ranges, naming the
            /// device as unknown device when the lookup fails, and queues it as a plain email alert
            /// rather than an alarm alert.
            /// </summary>
            public override void AddAlert(int device_id) {
                string summary = "Test on ";
                DeviceData dd = DeviceDatabase.Instance.Get(device_id);
                if (dd != null) summary += dd.Name;
                else summary += "unknown device";
                summary = summary + " on sensor " + (Port + 1).ToString();
                string msg = "Test on ";
                if (dd != null) msg += dd.Name;
                else msg += "unknown device";
                msg = msg + " on sensor " + (Port + 1).ToString() + ", ";
                if (StartKnown) msg = msg + "started between " + EarliestStart.ToShortDateString() + " " + EarliestStart.ToShortTimeString() + " and " +
                    LatestStart.ToShortDateString() + " " + LatestStart.ToShortTimeString() + ", ";
                else msg = msg + "start unknown";
                if (IsEnded) msg = msg + ", ended between " + EarliestEnd.ToShortDateString() + " " + EarliestEnd.ToShortTimeString() + " and " +
                    LatestEnd.ToShortDateString() + " " + LatestEnd.ToShortTimeString();

                EmailAlertQueue.AddMessage(summary, msg);
            }
            /// <summary>
            /// Sorting uses the earliest start and the latest end.
            /// </summary>
            public override DateTime StartForSorting() {
                return EarliestStart;
            }
            public override DateTime EndForSorting() {
                return LatestEnd;
            }
        }
        /// <summary>
        /// Low-battery period taken from current readings; AddNewCurrent, the one place that
        /// creates it, always sets Start, so EventString prints Start without checking StartKnown.
        /// </summary>
        private class BatteryLow : CommonEvent {
            public DateTime Start;
            public DateTime End;
            public BatteryLow() {
            }
            public override string EventString() {
                string ret = "Battery low, ";
                ret = ret + "started " + Start.ToShortDateString() + " " + Start.ToShortTimeString();
                if (IsEnded) ret = ret + ", ended " + End.ToShortDateString() + " " + End.ToShortTimeString();
                return ret;
            }
            /// <summary>
            /// Sends a plain email alert; the start is always included and the end only once the
            /// period has ended.
            /// </summary>
            public override void AddAlert(int device_id) {
                string summary = "Battery low on ";
                DeviceData dd = DeviceDatabase.Instance.Get(device_id);
                if (dd != null) summary += dd.Name;
                else summary += "unknown device";
                string msg = "Battery low on ";
                if (dd != null) msg += dd.Name;
                else msg += "unknown device";
                msg = msg + ", started " + Start.ToShortDateString() + " " + Start.ToShortTimeString();
                if (IsEnded) msg = msg + ", ended " + End.ToShortDateString() + " " + End.ToShortTimeString();

                EmailAlertQueue.AddMessage(summary, msg);
            }
            public override DateTime StartForSorting() {
                return Start;
            }
            public override DateTime EndForSorting() {
                return End;
            }
        }
        /// <summary>
        /// Period without communication, timed with the local clock by AddCommunicationStatus,
        /// which sets Start on every entry it creates.
        /// </summary>
        private class CommunicationLost : CommonEvent {
            public DateTime Start;
            public DateTime End;
            public CommunicationLost() {
            }
            public override string EventString() {
                string ret = "Communication lost, ";
                ret = ret + "started " + Start.ToShortDateString() + " " + Start.ToShortTimeString();
                if (IsEnded) ret = ret + ", ended " + End.ToShortDateString() + " " + End.ToShortTimeString();
                return ret;
            }
            /// <summary>
            /// Same message shape as BatteryLow.AddAlert, sent as a plain email alert.
            /// </summary>
            public override void AddAlert(int device_id) {
                string summary = "Communication lost with ";
                DeviceData dd = DeviceDatabase.Instance.Get(device_id);
                if (dd != null) summary += dd.Name;
                else summary += "unknown device";
                string msg = "Communication lost with ";
                if (dd != null) msg += dd.Name;
                else msg += "unknown device";
                msg = msg + ", started " + Start.ToShortDateString() + " " + Start.ToShortTimeString();
                if (IsEnded) msg = msg + ", ended " + End.ToShortDateString() + " " + End.ToShortTimeString();

                EmailAlertQueue.AddMessage(summary, msg);
            }
            public override DateTime StartForSorting() {
                return Start;
            }
            public override DateTime EndForSorting() {
                return End;
            }
        }

        /// <summary>
        /// tvid becomes the device id used for database lookups in alerts, while chart and
        /// event_log are only held and exposed. The last-update time starts at year 1 so that
        /// AddNewCurrent can recognise its first reading.
        /// </summary>
        public StatusFusion(int tvid, ChartData chart, BranoRaEventLog event_log) { 
            _alarm = new List<List<List <Alarm>>>();
            _download_alarm = new List<List<List <DownloadAlarm>>>();
            _all_alarm = new List<CommonAlarm>();
            _test = new List<Test>();
            _battery_low = new List<BatteryLow>();
            _communication_lost = new List<CommunicationLost>();

            _all_alarm_zombie = new List<CommonAlarm>();
            _test_zombie = new List<Test>();
            _battery_low_zombie = new List<BatteryLow>();
            _communication_lost_zombie = new List<CommunicationLost>();

            _sync = new object();

            _last_current_update = new DateTime(1, 1, 1, 0,0,0);

            _device_id = tvid;
            _chart = chart;
            _event_log = event_log;
        }
        /// <summary>
        /// The id passed to the constructor as tvid.
        /// </summary>
        public int DeviceDataID {
            get {                return _device_id;            }
            private set {                _device_id = value;            }
        }
        public ChartData Chart {
            get {                return _chart;            }
            private set {                _chart = value;            }
        }
        public BranoRaEventLog EventLog {
            get {                return _event_log;            }
            private set {                _event_log = value;            }
        }
        
        /// <summary>
        /// Decides whether a downloaded alarm and a live alarm could be the same occurrence,
        /// rejecting only what their known times contradict; the limit side is not compared.
        /// Example: a download starting between 10:00 and 10:15 accepts a live start of 10:05 but
        /// rejects one of 10:20.
        /// </summary>
        private bool PossibleMatch(DownloadAlarm download_alarm, Alarm alarm) { 
            if (download_alarm.Port != alarm.Port) return false;
            if (download_alarm.Channel != alarm.Channel) return false;

            // A known start range must contain the live start, and a live alarm that ended before
            // that range began cannot be the same one.
            if (download_alarm.StartKnown) {
                if (alarm.StartKnown) {
                    if (download_alarm.EarliestStart > alarm.Start) return false;
                    if (download_alarm.LatestStart < alarm.Start) return false;
                }
                if (alarm.IsEnded) {
                    if (alarm.End < download_alarm.EarliestStart) return false;
                }
            }
            // A live alarm starting after the download's latest possible end is a later
            // occurrence.
            if (alarm.StartKnown) {
                if (download_alarm.IsEnded) {
                    if (alarm.Start > download_alarm.LatestEnd) return false;
                }
            }
            // With both ended, the live end must fall within the download's end range. Example:
            // end range 11:00 to 11:10 and a live end of 11:20 gives false.
            if (download_alarm.IsEnded) {
                if (alarm.IsEnded) {
                    if (alarm.End < download_alarm.EarliestEnd ||
                        alarm.End > download_alarm.LatestEnd) return false;
                }
                else {
                    // we can't say whether now is in the right interval, but 
                    // if we have recent info that the current value is alarmed (we think it is),
                    // and time now is after the end the the download alarm, we know it doesn't match
                    if (_last_current_update > download_alarm.LatestEnd) return false;
                }
            }
            // Otherwise the unknown could match both, so it could match
            return true;
        }
        
        /// <summary>
        /// Inserts into _all_alarm by start time, shows the alarm and queues its email alert, so
        /// every entry into this list raises an alert, including a downloaded alarm shown again
        /// after losing its last candidate.
        /// </summary>
        private void AddAllAlarm(CommonAlarm common_alarm) {
            // An alarm with unknown start keeps this index and is appended at the end.
            int insertion_index = _all_alarm.Count - 1;

            if (common_alarm.StartKnown) {
                insertion_index = _all_alarm.Count - 1;
                // Scans back from the end and stops at the first entry with an unknown start or
                // with a start not later than the new one, so unknown-start entries act as
                // barriers and equal starts keep arrival order. Example: existing starts 10:00 and
                // 12:00 with a new 11:00 stop at index 0, so it is inserted at 1.
                while (insertion_index >= 0) {
                    if (!_all_alarm[insertion_index].StartKnown ||
                        _all_alarm[insertion_index].StartForSorting() <= common_alarm.StartForSorting()) {

                        break;
                    }
                    insertion_index--;
                }
            }
            _all_alarm.Insert(insertion_index+1, common_alarm);

            DeviceStatusWindow.Instance.AddAlarm(this, common_alarm);
            common_alarm.AddAlert(_device_id);
        }
        /// <summary>
        /// Removes the alarm from the shown list only; it stays in its grid for matching. An open
        /// alarm removed with can_zombie set is parked so that UpdateAlarm can bring it back.
        /// </summary>
        private void RemoveAllAlarm(CommonAlarm common_alarm, bool can_zombie) {
            if (can_zombie && !common_alarm.IsEnded)
                _all_alarm_zombie.Add(common_alarm);
            _all_alarm.Remove(common_alarm);
        }
        /// <summary>
        /// A parked alarm is appended back without sorting and re-added to the window without a new
        /// alert; otherwise the window just refreshes it.
        /// </summary>
        private void UpdateAlarm(CommonAlarm common_alarm) { 
            if (_all_alarm_zombie.Contains(common_alarm)) {
                _all_alarm_zombie.Remove(common_alarm);
                _all_alarm.Add(common_alarm);
                DeviceStatusWindow.Instance.AddAlarm(this, common_alarm);
            }
            else DeviceStatusWindow.Instance.UpdateAlarm(this, common_alarm);
        }

        /// <summary>
        /// Same backward insertion as AddAllAlarm, keyed on EarliestStart; a test with unknown
        /// start goes to the end.
        /// </summary>
        private void AddTest(Test test) { 
            int insertion_index = _test.Count - 1;
            if (test.StartKnown) {
                insertion_index = _test.Count - 1;
                while (insertion_index >= 0) {
                    if (!_test[insertion_index].StartKnown || 
                        _test[insertion_index].EarliestStart <= test.EarliestStart) {

                        break;
                    }
                    insertion_index--;
                }
            }
            _test.Insert(insertion_index + 1, test);

            DeviceStatusWindow.Instance.AddTest(this, test);
        }
        /// <summary>
        /// Like RemoveAllAlarm: an open test removed with can_zombie set is parked for UpdateTest.
        /// </summary>
        private void RemoveTest(Test test, bool can_zombie) {
            if (can_zombie && !test.IsEnded)
                _test_zombie.Add(test);
            _test.Remove(test);
        }
        /// <summary>
        /// Brings a parked test back at the end of the list without sorting, or else refreshes it
        /// in the window.
        /// </summary>
        private void UpdateTest(Test test) {
            if (_test_zombie.Contains(test)) {
                _test_zombie.Remove(test);
                _test.Add(test);
                DeviceStatusWindow.Instance.AddTest(this, test);
            }
            else DeviceStatusWindow.Instance.UpdateTest(this, test);
        }

        /// <summary>
        /// Sorted insert by Start without a StartKnown check, since both creators in
        /// AddCommunicationStatus set Start; equal starts keep arrival order.
        /// </summary>
        private void AddCommunicationLost(CommunicationLost communication_lost) { 
            int insertion_index = _communication_lost.Count - 1;
            while (insertion_index >= 0) {
                if (_communication_lost[insertion_index].Start <= communication_lost.Start) {
                    break;
                }
                insertion_index--;
            }
            _communication_lost.Insert(insertion_index + 1, communication_lost);

            DeviceStatusWindow.Instance.AddCommuncationLost(this, communication_lost);
        }
        /// <summary>
        /// An open entry removed with can_zombie set is parked for UpdateCommunicationLost.
        /// </summary>
        private void RemoveCommunicationLost(CommunicationLost communication_lost, bool can_zombie) {
            if (can_zombie && !communication_lost.IsEnded)
                _communication_lost_zombie.Add(communication_lost);
            _communication_lost.Remove(communication_lost);
        }
        /// <summary>
        /// Brings a parked entry back at the end of the list, or else refreshes it in the window.
        /// </summary>
        private void UpdateCommunicationLost(CommunicationLost communication_lost) { 
            if (_communication_lost_zombie.Contains(communication_lost)) {
                _communication_lost_zombie.Remove(communication_lost);
                _communication_lost.Add(communication_lost);
                DeviceStatusWindow.Instance.AddCommuncationLost(this, communication_lost);
            }
            else DeviceStatusWindow.Instance.UpdateCommunicationLost(this, communication_lost);
        }

        /// <summary>
        /// Sorted insert by Start, as for lost communication; AddNewCurrent always sets Start
        /// before calling this.
        /// </summary>
        private void AddBatteryLow(BatteryLow battery_low) { 
            int insertion_index = _battery_low.Count - 1;

            while (insertion_index >= 0) {
                if (_battery_low[insertion_index].Start <= battery_low.Start) {
                    break;
                }
                insertion_index--;
            }
            _battery_low.Insert(insertion_index + 1, battery_low);

            DeviceStatusWindow.Instance.AddBatteryLow(this, battery_low);
        }
        /// <summary>
        /// An open entry removed with can_zombie set is parked for UpdateBatteryLow.
        /// </summary>
        private void RemoveBatteryLow(BatteryLow battery_low, bool can_zombie) {
            if (can_zombie && !battery_low.IsEnded)
                _battery_low_zombie.Add(battery_low);
            _battery_low.Remove(battery_low);
        }
        /// <summary>
        /// Brings a parked entry back at the end of the list, or else refreshes it in the window.
        /// </summary>
        private void UpdateBatteryLow(BatteryLow battery_low) {
            if (_battery_low_zombie.Contains(battery_low)) {
                _battery_low_zombie.Remove(battery_low);
                _battery_low.Add(battery_low);
                DeviceStatusWindow.Instance.AddBatteryLow(this, battery_low);
            }
            else DeviceStatusWindow.Instance.UpdateBatteryLow(this, battery_low);
        }

        /// <summary>
        /// Links a candidate pair in both directions. A downloaded alarm getting its first
        /// candidate leaves the shown list without being parked, because the live alarm now
        /// represents it; when it has not been listed yet, as on the is_start path, that removal
        /// changes nothing.
        /// </summary>
        private void AddPossibleMatch(DownloadAlarm download_alarm, Alarm alarm) {
            if (download_alarm.PossibleMatchingAlarms.Count() == 0) RemoveAllAlarm(download_alarm, false);
            download_alarm.PossibleMatchingAlarms.Add(alarm);
            alarm.PossibleMatchingDownloadAlarms.Add(download_alarm);
        }
        /// <summary>
        /// Unlinks a pair; a downloaded alarm left with no candidate and no match is shown again
        /// through AddAllAlarm, which also sends its alert.
        /// </summary>
        private void RemovePossibleMatch(DownloadAlarm download_alarm, Alarm alarm) {
            download_alarm.PossibleMatchingAlarms.Remove(alarm);
            alarm.PossibleMatchingDownloadAlarms.Remove(download_alarm);
            if (download_alarm.PossibleMatchingAlarms.Count() == 0 && download_alarm.MatchingAlarm == null) 
                AddAllAlarm(download_alarm);
        }
        /// <summary>
        /// Confirms a pair and drops every other candidate on both sides. MatchingAlarm is set
        /// first so that the loops do not put this downloaded alarm back in the shown list, while
        /// other downloaded alarms losing their last candidate here are shown. Each loop takes
        /// index 0 because RemovePossibleMatch shrinks the list.
        /// </summary>
        private void MakeMatch(Alarm alarm, DownloadAlarm download_alarm) {
            download_alarm.MatchingAlarm = alarm;
            alarm.MatchingDownloadAlarm = download_alarm;

            while (download_alarm.PossibleMatchingAlarms.Count() > 0) 
                RemovePossibleMatch(download_alarm, download_alarm.PossibleMatchingAlarms[0]);
            while (alarm.PossibleMatchingDownloadAlarms.Count() > 0) 
                RemovePossibleMatch(alarm.PossibleMatchingDownloadAlarms[0], alarm);
        }

        /// <summary>
        /// Files a downloaded alarm under [port][channel], growing the grid as needed (port 2 on an
        /// empty grid adds three port lists), and shows it only if no live alarm already represents
        /// it.
        /// </summary>
        private void AddDownloadAlarm(DownloadAlarm download_alarm) {
            while (download_alarm.Port >= _download_alarm.Count())
                _download_alarm.Add(new List<List <DownloadAlarm>>());
            while (download_alarm.Channel >= _download_alarm[download_alarm.Port].Count())
                _download_alarm[download_alarm.Port].Add(new List<DownloadAlarm>());
            _download_alarm[download_alarm.Port][download_alarm.Channel].Add(download_alarm);

            if (download_alarm.PossibleMatchingAlarms.Count() == 0) AddAllAlarm(download_alarm);
        }
        /// <summary>
        /// Files a live alarm in the grid the same way; every live alarm is shown.
        /// </summary>
        private void AddAlarm(Alarm alarm) { 
            while (alarm.Port >= _alarm.Count())
                _alarm.Add(new List<List<Alarm>>());
            while (alarm.Channel >= _alarm[alarm.Port].Count())
                _alarm[alarm.Port].Add(new List<Alarm>());
            _alarm[alarm.Port][alarm.Channel].Add(alarm);

            AddAllAlarm(alarm);
        }

        /// <summary>
        /// Applies one downloaded log record, either the start or the end of an alarm, known to lie
        /// between earliest and latest.
        /// </summary>
        protected void AddDownloadAlarm(DateTime earliest, DateTime latest, int port, int channel, AlarmLimit limit, bool is_start) {
            DownloadAlarm download_alarm = null;
            // A start record opens a new downloaded alarm and links it to each unmatched live
            // alarm on the same port and channel that fits the times; linking happens before
            // filing, so the new alarm is shown only if nothing fits.
            if (is_start) {
                download_alarm = new DownloadAlarm(port, channel, limit);
                download_alarm.StartKnown = true;
                download_alarm.EarliestStart = earliest;
                download_alarm.LatestStart = latest;
                if (_alarm.Count() > port && _alarm[port].Count() > channel) {
                    foreach (Alarm it in _alarm[port][channel]) {
                        if (it.MatchingDownloadAlarm != null) continue;
                        if (PossibleMatch(download_alarm, it)) AddPossibleMatch(download_alarm, it);
                    }
                }
                AddDownloadAlarm(download_alarm); 
            }
            else {
                // An end record closes the newest open downloaded alarm with the same port,
                // channel and limit whose start range is not later than the end range. Example: a
                // start range of 10:00 to 10:15 accepts an end range of 10:30 to 10:45, but a
                // start range of 10:40 to 10:50 is skipped.
                if (_download_alarm.Count() > port && _download_alarm[port].Count() > channel) {
                    for (int i = _download_alarm[port][channel].Count() - 1; i >= 0; i--) {
                        DownloadAlarm it = _download_alarm[port][channel][i];
                        if (it.Port != port || it.Channel != channel || it.Limit != limit) continue;
                        if (it.IsEnded) continue;
                        if (it.StartKnown) {
                            if (it.EarliestStart > earliest) continue;
                            if (it.LatestStart > latest) continue;
                        }
                        it.IsEnded = true;
                        it.EarliestEnd = earliest;
                        it.LatestEnd = latest;

                        // A matched downloaded alarm is shown through its live alarm, so that one
                        // is refreshed instead.
                        if (it.MatchingAlarm != null) UpdateAlarm(it.MatchingAlarm);
                        else UpdateAlarm(it);
                        download_alarm = it;
                        // Candidates ruled out by the new end range are unlinked; j steps back
                        // because each removal shifts the list.
                        for (int j = 0; j < download_alarm.PossibleMatchingAlarms.Count(); j++) {
                            if (PossibleMatch(download_alarm, download_alarm.PossibleMatchingAlarms[j])) continue;
                            RemovePossibleMatch(download_alarm, download_alarm.PossibleMatchingAlarms[j]);
                            j--;
                        }
                        break;
                    }
                }
                // An end with no open start becomes an end-only downloaded alarm, linked to
                // fitting live alarms the same way a start record is.
                if (download_alarm == null) {
                    download_alarm = new DownloadAlarm(port, channel, limit);
                    download_alarm.IsEnded = true;
                    download_alarm.EarliestEnd = earliest;
                    download_alarm.LatestEnd = latest;
                    if (_alarm.Count() > port && _alarm[port].Count() > channel) {
                        foreach (Alarm it in _alarm[port][channel]) {
                            if (it.MatchingDownloadAlarm != null) continue;
                            if (PossibleMatch(download_alarm, it)) AddPossibleMatch(download_alarm, it);
                        }
                    }
                    AddDownloadAlarm(download_alarm);
                }

                // If we haven't seen any current updates after this record, but there is a 
                // possibly matching alarm, it is sensible to presume now that the alarms 
                // are a match, instead of waiting for a current update.  
                if (download_alarm.PossibleMatchingAlarms.Count() > 0 && _last_current_update >= download_alarm.LatestEnd) {
                    // The most recently linked candidate is chosen.
                    Alarm match = download_alarm.PossibleMatchingAlarms[download_alarm.PossibleMatchingAlarms.Count()-1];
                    MakeMatch(match, download_alarm);
                }
            }
        }
        /// <summary>
        /// Applies a downloaded test start or end record; tests are only listed, never matched
        /// against live readings.
        /// </summary>
        protected void AddDownloadTest(DateTime earliest, DateTime latest, int port, bool is_start) {
            Test add = null;
            // A start record always opens a new test, placed by its earliest start.
            if (is_start) {
                add = new Test(port);
                add.StartKnown = true;
                add.EarliestStart = earliest;
                add.LatestStart = latest;
                AddTest(add);
            }
            else {
               
                // Only an open test on the same sensor is closed.
                for (int i = _test.Count()-1; i >= 0 ; i--) {
                    Test t = _test[i];
                    if (t.IsEnded || t.Port != port) continue;
                    // The test's start range must not be later than the end range, the same rule
                    // used for downloaded alarms.
                    if (t.StartKnown) {
                        if (t.EarliestStart > earliest) continue;
                        if (t.LatestStart > latest) continue;
                    }
                    t.IsEnded = true;
                    t.EarliestEnd = earliest;
                    t.LatestEnd = latest;
                    UpdateTest(t);
                    add = t;
                    break;

                }
                // An end with no open test becomes an end-only test with unknown start, appended
                // at the end of the list.
                if (add == null) {
                    add = new Test(port);
                    add.IsEnded = true;
                    add.EarliestEnd = earliest;
                    add.LatestEnd = latest;
                    AddTest(add);
                }
            }
        }
        /// <summary>
        /// Processes one current reading: it settles downloaded alarms whose end has passed, ends
        /// and starts live alarms for each port and channel, and tracks low battery.
        /// </summary>
        protected void AddNewCurrent(DeviceCurrent current) { 
            bool first = false;
            // Year 1 is the constructor's value, so this marks the first reading; alarms already
            // active at that point get an unknown start.
            if (_last_current_update.Year == 1) first = true;
            // The device clock is preferred; without it the local time is used.
            if (current.ClockKnown) _last_current_update = current.Clock;
            else _last_current_update = DateTime.Now;

            // Each ended downloaded alarm that still holds candidates is matched to its newest
            // candidate once this reading's time reaches its latest end. MakeMatch changes only
            // the link lists, not the grid being walked.
            for (int i = 0; i < _download_alarm.Count(); i++) {
                for (int j = 0; j < _download_alarm[i].Count(); j++) {
                    for (int k = 0; k < _download_alarm[i][j].Count(); k++) {
                        DownloadAlarm dl = _download_alarm[i][j][k];
                        if (!dl.IsEnded) continue;
                        if (dl.PossibleMatchingAlarms.Count() == 0) continue;  
                        if (_last_current_update >= dl.LatestEnd) {
                            Alarm match = dl.PossibleMatchingAlarms[dl.PossibleMatchingAlarms.Count()-1];    
                            MakeMatch(match, dl); 
                        }
                    }
                }
            }
            // Only ports and channels present in this reading are checked; alarms anywhere else
            // stay as they are.
            for (int i = 0; i < current.NumPorts(); i++) {
                for (int j = 0; j < current.NumChannels(i); j++) {
                    // See if there are any alarms now
                    DeviceCurrentValue value = current.GetValue(i, j);
                    Alarm search = null;
                    if (_alarm.Count() > i && _alarm[i].Count() > j) {
                        // Searches newest first for an alarm that is still open.
                        for (int k = _alarm[i][j].Count() - 1; k >= 0; k--) {
                            if (_alarm[i][j][k].Port != i || _alarm[i][j][k].Channel != j) continue;
                            if (_alarm[i][j][k].IsEnded) continue;
                            search = _alarm[i][j][k];  // believe the one from most recent logging interval
                            break;
                        }
                    }
                    // If we are not still seeing this alarm
                    if (search != null &&
                        (value == null || value.Alarm != search.Limit)) {

                        // An open alarm ends when the slot no longer reports it or reports the
                        // other limit, and its end is this reading's time.
                        search.IsEnded = true;
                        search.End = _last_current_update;
                        UpdateAlarm(search);

                        // now it can't match any old download alarm
                        for (int k = 0; k < search.PossibleMatchingDownloadAlarms.Count(); k++) {
                            DownloadAlarm dl = search.PossibleMatchingDownloadAlarms[k];
                            if (PossibleMatch(dl, search)) continue;
                            RemovePossibleMatch(dl, search);
                            // k steps back because RemovePossibleMatch shifted the list.
                            k--;
                        }

                        // and there might not be a current update again until the end time definitely exceeds a possibly matching alarm
                        for (int k = 0; k < search.PossibleMatchingDownloadAlarms.Count(); k++) {
                            DownloadAlarm dl = search.PossibleMatchingDownloadAlarms[k];
                            // The first remaining candidate that has ended is confirmed as the
                            // match, which also unlinks all the others.
                            if (!dl.IsEnded) continue;
                            MakeMatch(search, dl);
                            break;
                        }

                        // Clearing search lets a switch from one limit to the other start a new
                        // alarm in the same pass.
                        search = null;
                    }
                    // If we are now seeing a new alarm
                    if (value != null && search == null && value.Alarm != AlarmLimit.NEITHER) {
                        search = new Alarm(i, j, value.Alarm);
                        // On the first reading the start stays unknown, since the alarm may have
                        // begun before it.
                        if (!first) {
                            search.StartKnown = true;
                            search.Start = _last_current_update; 
                        }
                        AddAlarm(search);

                        // only the active ones can possibly match the current update
                        if (_download_alarm.Count() > i && _download_alarm[i].Count() > j) {
                            // Each unmatched downloaded alarm on the slot that fits is linked,
                            // which hides one that was being shown on its own.
                            foreach (DownloadAlarm da in _download_alarm[i][j]) {
                                if (da.MatchingAlarm != null) continue;
                                if (PossibleMatch(da, search)) AddPossibleMatch(da, search);
                            }
                        }
                    }
                }
            }
            // Only the newest battery entry is considered: it ends when the reading is no longer
            // LOW, and a new one opens when the reading is LOW and no open entry remains. Example:
            // an open newest entry with a LOW reading stays open and nothing is added.
            BatteryLow batt = null;
            if (_battery_low.Count() > 0) {
                batt = _battery_low[_battery_low.Count() - 1];
                if (!batt.IsEnded && DeviceCurrent.BatteryState.LOW != current.Battery) {
                    batt.IsEnded = true;
                    batt.End = _last_current_update;
                    UpdateBatteryLow(batt);
                }
                if (batt.IsEnded)
                    batt = null;
            }
            if (batt == null && current.Battery == DeviceCurrent.BatteryState.LOW) {
                batt = new BatteryLow();
                batt.Start = _last_current_update;
                batt.StartKnown = true;
                AddBatteryLow(batt);
            }
        }
        /// <summary>
        /// Records lost communication on the local clock. A failure always opens a new entry, even
        /// if one is already open, and a success closes the newest open entry.
        /// </summary>
        protected void AddCommunicationStatus(bool okay) { 
            CommunicationLost comm = null;
            if (okay) {
                for (int i = _communication_lost.Count() - 1; i >= 0; i--) {
                    CommunicationLost b = _communication_lost[i];
                    if (b.IsEnded) continue;
                    b.IsEnded = true;
                    b.End = DateTime.Now;
                    UpdateCommunicationLost(b);
                    comm = b;
                    break;
                }
                // A success with nothing open adds an already-ended entry whose start and end are
                // both set to the current time.
                if (comm == null) {
                    comm = new CommunicationLost();
                    comm.Start = DateTime.Now;
                    comm.StartKnown = true;
                    comm.IsEnded = true;
                    comm.End = DateTime.Now;
                    AddCommunicationLost(comm);
                }

            }
            else {
                comm = new CommunicationLost();
                comm.Start = DateTime.Now;
                comm.StartKnown = true;
                AddCommunicationLost(comm);
            }
        }
        /// <summary>
        /// Copies the chosen lists into a new list under the lock, grouped by type in the order
        /// alarms, tests, lost communication, low battery; each group keeps its own order and the
        /// whole is not re-sorted, so callers can sort it with CompareTo.
        /// </summary>
        public List<CommonEvent> GetEvents(List<EventType> types) { 
            List<CommonEvent> ret = new List<CommonEvent>();
            lock (_sync) {
                if (types.Contains(EventType.ALARM)) ret.AddRange(_all_alarm);
                if (types.Contains(EventType.TEST)) ret.AddRange(_test);
                if (types.Contains(EventType.COMMUNICATION_LOST)) ret.AddRange(_communication_lost);
                if (types.Contains(EventType.BATTERY_LOW)) ret.AddRange(_battery_low);
            }
            return ret;
        }

        /// <summary>
        /// Dispatches on the exact runtime type, and anything that is not a test, communication or
        /// battery event is cast as an alarm, live or downloaded. Passing can_zombie as true means
        /// an open event returns to its list when it is next updated.
        /// </summary>
        public void RemoveEvent(CommonEvent ev) { 
            lock (_sync) {
                if (typeof(Test) == ev.GetType()) RemoveTest((Test)ev, true);
                else if (typeof(CommunicationLost) == ev.GetType()) RemoveCommunicationLost((CommunicationLost)ev, true);
                else if (typeof(BatteryLow) == ev.GetType()) RemoveBatteryLow((BatteryLow)ev, true);
                else RemoveAllAlarm((CommonAlarm)ev, true);
            }
        }
    }
}
