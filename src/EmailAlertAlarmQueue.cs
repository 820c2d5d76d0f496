/*
 * Turns device alarm reports into email alerts through a lazily created singleton queue. When
 * alerts are enabled, AddMessage builds an Alarm, logs it in EmailAlertLog and appends it to a
 * list guarded by sync. One worker thread, started on demand, takes the alarms in order, downloads
 * the device's alarm limits to enrich the text and passes each alarm to EmailAlertQueue. The
 * worker ends when the list is empty, and a later Add starts a new one. At program exit,
 * AbortIgnoreErrors clears the list and stops the worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace BranoRa
{
    /// <summary>
    /// Manages email sending of alarms.  Lazy initializes and exits at
    /// program quit time.
    /// </summary>
    class EmailAlertAlarmQueue
    {
        /// <summary>
        /// Email message for one alarm. set_contents builds its summary and body first from the
        /// report alone, then again once the device's alarm settings are known.
        /// </summary>
        public class Alarm : EmailAlertQueue.Message
        {
            string _summary;
            string _message;
            int _device_id, _port, _channel;
            AlarmLimit _alarm_limit;
            EmailAlertAlarmQueue.TimeType _start_type;
            DateTime _earliest_start, _latest_start;
            EmailAlertAlarmQueue.TimeType _end_type;
            DateTime _earliest_end, _latest_end;
            DeviceAlarmInfo _alarm_info;

            public Alarm(
                string summary,
                string message,
                int device_id,
                int port,
                int channel,
                AlarmLimit alarm_limit,
                EmailAlertAlarmQueue.TimeType start_type,
                DateTime earliest_start,
                DateTime latest_start,
                EmailAlertAlarmQueue.TimeType end_type,
                DateTime earliest_end,
                DateTime latest_end)
            {
                _summary = summary;
                _message = message;
                _device_id = device_id;
                _port = port;
                _channel = channel;
                _alarm_limit = alarm_limit;
                _start_type = start_type;
                _earliest_start = earliest_start;
                _latest_start = latest_start;
                _end_type = end_type;
                _earliest_end = earliest_end;
                _latest_end = latest_end;
                _alarm_info = null;

                // Builds the text at once, so the alarm has a readable summary and body in the
                // history log before any settings download.
                set_contents();
            }

            /// <summary>
            /// Fetches the device's alarm settings and rebuilds the text. An ordinary failure is
            /// logged, and the text is then rebuilt without limit details.
            /// </summary>
            public void download_settings()
            {
                try
                {
                    DeviceLinkHandle dev = DeviceLinkDatabase.Instance.Get(_device_id);
                    _alarm_info = dev.DownloadAlarmInfo();
                }
                catch (Exception e)
                {
                    Debug.log("Error while downloading device alarm info: " + e.Message
                        + Environment.NewLine + e.StackTrace);
                }
                set_contents();
            }

            public void set_contents()
            {
                set_summary(_summary);

                string body = _message + Environment.NewLine + Environment.NewLine;

                // Add a description of the device
                body += "Alarm reported from ThermaViewer";
                // The device may be missing from the database, in which case the name and serial
                // number are left out.
                DeviceData dev = DeviceDatabase.Instance.Get(_device_id);
                if (dev != null)
                    body += " \"" + dev.Name + "\" (s/n " + dev.SerialNumber + ")";
                // Port and channel are zero-based inside the code and shown one-based, so port 0
                // reads as sensor 1.
                body += ", sensor " + (_port + 1).ToString() + " ";

                // Add details about the alarm
                string alarm_type = "";
                if (_alarm_limit == AlarmLimit.HIGH)
                    alarm_type = "High limit violated";
                else if (_alarm_limit == AlarmLimit.LOW)
                    alarm_type = "Low limit violated";
                alarm_type += " on channel " + (_channel + 1).ToString();

                // Every check must pass before indexing: the settings are known, the sensor entry
                // exists, is enabled, has its Data flag set and has the channel. Otherwise the
                // generic text stays, such as "High limit violated on channel 2" for channel 1.
                if (_alarm_info != null && _alarm_info.Known
                    && _alarm_info.SensorDataList != null
                    && _alarm_info.SensorDataList.Count > _port
                    && _alarm_info.SensorDataList[_port] != null
                    && _alarm_info.SensorDataList[_port].Enabled
                    && _alarm_info.SensorDataList[_port].Data
                    && _alarm_info.SensorDataList[_port].ChannelDataList.Count > _channel)
                {
                    DeviceAlarmInfo.ChannelData ci =
                        _alarm_info.SensorDataList[_port].ChannelDataList[_channel];
                    // Replaces the whole generic text, channel number included, with the channel
                    // type's name plus limit, units and timeout, giving "<type> > <MaxLimit>
                    // <units> for <timeout>" for a high limit.
                    alarm_type = DeviceChannelTypeConvert.Name(ci.ChannelType);

                    if (_alarm_limit == AlarmLimit.HIGH)
                        alarm_type += " > " + ci.MaxLimit.ToString()
                            + " " + DeviceChannelTypeConvert.Units(ci.ChannelType)
                            + " for " + DeviceAlarmInfo.SecondsToString(ci.MaxTimeout);
                    else if (_alarm_limit == AlarmLimit.LOW)
                        alarm_type += " < " + ci.MinLimit.ToString()
                            + " " + DeviceChannelTypeConvert.Units(ci.ChannelType)
                            + " for " + DeviceAlarmInfo.SecondsToString(ci.MinTimeout);
                }
                body += alarm_type + "." + Environment.NewLine + Environment.NewLine;

                // Add times
                body += "Alarm ";
                // RANGE prints both start bounds and EXACT prints only the earliest; any other
                // value says the start is unknown.
                if (_start_type == EmailAlertAlarmQueue.TimeType.RANGE)
                    body += "started between " + _earliest_start.ToShortDateString() + " "
                        + _earliest_start.ToShortTimeString() + " and " + _latest_start.ToShortDateString()
                        + " " + _latest_start.ToShortTimeString();
                else if (_start_type == EmailAlertAlarmQueue.TimeType.EXACT)
                    body += "started " + _earliest_start.ToShortDateString() + " "
                        + _earliest_start.ToShortTimeString();
                else
                    body += " start unknown";

                // The end clause is optional. UNKNOWN adds nothing, so an EXACT start with an
                // unknown end reads "Alarm started <date> <time>."
                if (_end_type == EmailAlertAlarmQueue.TimeType.RANGE)
                    body += ", ended between " + _earliest_end.ToShortDateString() + " "
                        + _earliest_end.ToShortTimeString() + " and " + _latest_end.ToShortDateString()
                        + " " + _latest_end.ToShortTimeString();
                else if (_end_type == EmailAlertAlarmQueue.TimeType.EXACT)
                    body += ", ended " + _earliest_end.ToShortDateString() + " "
                        + _earliest_end.ToShortTimeString();
                            
                body += ".";

                set_body(body);
            }
        }

        // Internal queue object
        object sync;

        // Thread for sending messages.
        Thread thread;
        
        /// <summary>
        /// Reads/writes must be proetected by sync
        /// </summary>
        System.Collections.Generic.List<Alarm> alarms;
               
        /// <summary>
        /// Lazy loaded singleton instance
        /// </summary>
        private static volatile EmailAlertAlarmQueue instance;

        /// <summary>
        /// Need to be protected by syncRoot.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Default constructor
        /// </summary>
        private EmailAlertAlarmQueue()
        {
            // sync guards both alarms and thread; Add and SendMessages read and change them only
            // while holding it.
            sync = new object();
            alarms = new System.Collections.Generic.List<Alarm>();
            thread = null;
        }

        /// <summary>
        /// Check to see if initialized.
        /// </summary>
        public static bool IsInitialized
        {
            get { return instance != null; }
        }

        /// <summary>
        /// Get the singleton instance.  Creating the object
        /// if it does not already exist.
        /// </summary>
        public static EmailAlertAlarmQueue Instance
        {
            get {
                // Double-checked locking: the volatile field lets callers skip the lock once the
                // queue exists, and the second check inside the lock stops two racing threads from
                // each building a queue.
                if (instance == null )
                {
                    lock (syncRoot) 
                    {
                        if (instance == null)
                        {
                            // Only the first creation registers AbortIgnoreErrors with
                            // BranoRaExit, so later calls neither repeat the registration nor
                            // build a second queue.
                            instance = new EmailAlertAlarmQueue();
                            // The IF is here to be sure that we did not go through the logic
                            // in the constructor of the object in the above call.
                            if( instance != null )
                                BranoRaExit.AddCallback( AbortIgnoreErrors );
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Create and send email messages.  Run in its own thread (started
        /// by Add()).  Ends when all messages are sent.  Individual errors
        /// are logged.
        /// </summary>
        private void SendMessages()
        {
            // used to break out of the loop when the thread is aborted
            bool done = false;
            while (!done)
            {
                Alarm a = null;

                // Taking the next alarm and clearing thread happen under the lock that Add uses.
                // So an alarm that Add appends is either picked up by this loop or finds thread
                // null and starts a new worker.
                lock (sync)
                {
                    if (alarms.Count == 0)
                    {
                        thread = null;
                        return;
                    }
                    else
                    {
                        a = alarms[0];
                        alarms.RemoveAt(0);
                    }
                }

                a.State = EmailAlertQueue.Message.MessageState.DOWNLOADING;

                // The settings download runs outside the lock, so Add is not blocked while a
                // device is contacted.
                try
                {
                    a.download_settings();
                }
                catch (ThreadAbortException e)
                {
                    Console.WriteLine(e.Message);
                    done = true;
                }
                catch (Exception e)
                {
                    Debug.log("Unable to download alarm settings to send alarm alert email.  Sending without it: "
                        + e.Message + Environment.NewLine + e.StackTrace);
                }

                try
                {
                    // The alarm is passed on even when its settings download failed, and then it
                    // carries the generic text.
                    EmailAlertQueue.AddMessage(a);
                }
                catch (ThreadAbortException e)
                {
                    Console.WriteLine(e.Message);
                    done = true;
                }
                catch (Exception e)
                {
                    Debug.log("Unable to queue alert email: " + e.Message
                        + Environment.NewLine + e.StackTrace);
                }

                // Only a ThreadAbortException in one of the two steps above sets done.
                if (done)
                    return;
            }
        }

        /// <summary>
        /// How precisely a start or end time is known; UNKNOWN is 0, the default value of the enum.
        /// </summary>
        public enum TimeType
        {
            UNKNOWN = 0,
            RANGE = 1,
            EXACT = 2,
        }
        
        private void Add(
            string summary,
            string message,
            int device_id,
            int port,
            int channel,
            AlarmLimit alarm_limit,
            TimeType start_type,
            DateTime earliest_start,
            DateTime latest_start,
            TimeType end_type,
            DateTime earliest_end,
            DateTime latest_end)
        {
            Debug.status("Downloading alarm settings for email alert.");
            lock (sync)
            {
                Alarm a = new Alarm(summary, message, device_id, port, channel,
                    alarm_limit, start_type, earliest_start,
                    latest_start,
                    end_type, earliest_end, latest_end);
                // The alarm is logged as DOWNLOAD_QUEUED before the worker sees it, so the history
                // window lists it at once.
                a.State = EmailAlertQueue.Message.MessageState.DOWNLOAD_QUEUED;
                EmailAlertLog.add(a);
                alarms.Add(a);

                // A worker is started only when none is running. A running worker checks the list
                // under this same lock before it exits, so it will reach this alarm.
                if (thread == null)
                {
                    thread = new Thread(new ThreadStart(SendMessages));
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Send an Alarm alert if the user has signed in.
        /// </summary>
        public static void AddMessage(string summary, string message,
            int device_id, int port, int channel,
            AlarmLimit alarm_limit, TimeType start_type, DateTime earliest_start, DateTime latest_start,
            TimeType end_type, DateTime earliest_end, DateTime latest_end)
        {
            // When alerts are disabled the alarm is dropped: it is not queued or logged, and the
            // singleton is not created.
            if( EmailAlertSingleton.Instance.AlertsEnabled )
                Instance.Add(summary, message, device_id, port, channel,
                    alarm_limit, start_type, earliest_start, latest_start, end_type, earliest_end, latest_end);
        }

        /// <summary>
        /// Drops every pending alarm, then aborts the worker, waits up to 3000 ms for it to end and
        /// clears thread. Reading Instance here creates the queue if it does not exist yet.
        /// </summary>
        public static void Abort()
        {
            lock (Instance.sync)
            {
                Instance.alarms.Clear();
                if (Instance.thread != null)
                {
                    Instance.thread.Abort();
                    Instance.thread.Join(3000);
                    Instance.thread = null;
                }
            }
        }

        /// <summary>
        /// Registered for program exit; any exception from Abort is written to the console and not
        /// passed on.
        /// </summary>
        public static void AbortIgnoreErrors()
        {
            try
            {
                EmailAlertAlarmQueue.Abort();
            }
            catch (Exception e)
            {
                Console.Write(e.Message + Environment.NewLine + e.StackTrace);
            }
        }
    }
}
