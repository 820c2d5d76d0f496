using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BranoRa
{
    /// <summary>
    /// Thread sends emails when alarms occur at a device.
    /// </summary>
    public class EmailAlertThread
    {
        #region Static Data

        /// <summary>
        /// SyncRoot to ensure mutual exclusion on creating the EmailAlertThread
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// Singleton instance.
        /// </summary>
        private static volatile EmailAlertThread instance;

        #endregion
        #region Member Data

        /// <summary>
        /// Set to true when aborting the download
        /// </summary>
        private bool _aborted;
        /// <summary>
        /// Action delegate to download from one device
        /// </summary>
        private System.Action<object> _action;
        /// <summary>
        /// Hashtable mapping device ID to last known DeviceStatus.
        /// </summary>
        private Hashtable _last_known;
        /// <summary>
        /// Timer that tells this thread to go search for new alarms.
        /// </summary>
        private System.Threading.Timer _timer;
        /// <summary>
        /// Set to true while a device search is running
        /// </summary>
        private bool _search_running;

        #endregion
        #region Static Instance Methods

        /// <summary>
        /// Start the Instance of this class
        /// </summary>
        public static void Instantiate()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    // double-checked locking pattern
                    if (instance == null)
                    {
                        // This check duplicates the null test above it. Construction still happens
                        // only once, inside the lock.
                        if (!EmailAlertThread.IsInitialized)
                        {
                            instance = new EmailAlertThread();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Test whether the Instance has been allocated.
        /// </summary>
        public static bool IsInitialized
        {
            get
            {
                return instance != null;
            }
        }

        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static EmailAlertThread Instance
        {
            get
            {
                Instantiate();
                return instance;
            }
        }

        #endregion
        #region Properties

        /// <summary>
        /// Abort the download
        /// </summary>
        public bool Aborted
        {
            get { return _aborted; }
            private set { _aborted = value; }
        }

        #endregion
        #region Get Device Status

        /// <summary>
        /// Get the last known current alarm status for this device.
        /// </summary>
        /// <param name="device_id">ID of which device</param>
        /// <returns>Last known status</returns>
        private DeviceStatus GetDeviceStatus(int device_id)
        {
            // Entries are added here and never removed. A status exists for every device ID ever
            // searched, and it keeps that device's last sample and flags.
            if (_last_known.ContainsKey(device_id))
                return (DeviceStatus)_last_known[device_id];
            else
            {
                DeviceStatus ret = new DeviceStatus(device_id);
                _last_known.Add(device_id, ret);
                return ret;
            }
        }
        #endregion
        #region Extract Current Changes

        /// <summary>
        /// Analyze a newly downloaded current alarm sample to check for a change in alarm status.
        /// </summary>
        /// <param name="device_status">Device status info</param>
        /// <param name="current">Current download sample</param>
        private void AddCurrent(DeviceStatus device_status, DeviceCurrent current)
        {
            if (current != null)
            {
                DeviceCurrent old_current = device_status.Current;
                for (int port = 0; port < current.NumPorts(); ++port)
                {
                    for (int channel = 0; channel < current.NumChannels(port); ++channel)
                    {
                        DeviceCurrentValue new_sample = current.GetValue(port, channel);
                        DeviceCurrentValue old_sample = null;
                        // The first status for a device starts with an empty DeviceCurrent rather
                        // than null. Which branch applies to the first real sample depends on what
                        // GetValue returns for that empty sample.
                        if (old_current != null)
                            old_sample = old_current.GetValue(port, channel);

                        // An email is sent only when a channel's value is known, it is in an alarm
                        // state, and that state differs from the previous sample. For example, if
                        // the previous sample had NEITHER and the new one has an alarm, one email
                        // goes out. If the next sample has the same alarm, no email is sent.
                        if (current != null && new_sample.ValueKnown &&
                            new_sample.Alarm != AlarmLimit.NEITHER &&
                            (old_sample == null || old_sample.Alarm != new_sample.Alarm))
                        {
                            // Alarm condition here...send an email.
                            SendEmail(device_status.DeviceID, port, channel, new_sample.Alarm, current.Clock);
                        }
                    }
                }
                // The new sample replaces the old one even when it is null-free but contains no
                // alarm, so the next comparison is against this sample.
                device_status.Current = current;
            }
        }

        #endregion
        #region Send Email

        /// <summary>
        /// Send an email
        /// </summary>
        /// <param name="device_id">Which device</param>
        /// <param name="port">Which port</param>
        /// <param name="channel">Which channel</param>
        /// <param name="limit">Alarm color</param>
        /// <param name="when">Time of alarm</param>
        private void SendEmail(int device_id, int port, int channel, AlarmLimit limit, DateTime when)
        {
            string subject = "Alarm";
            // If the device is no longer in the database, the subject omits its name and only the
            // port is shown.
            DeviceData dev = DeviceDatabase.Instance.Get(device_id);
            if (dev != null)
                subject += " on " + dev.Name;
            subject += " on port " + port.ToString();

            // Only the start time is marked EXACT. The end time is UNKNOWN because the alarm is
            // still in progress.
            EmailAlertAlarmQueue.AddMessage(subject, "BranoRa detected a new alarm", device_id, port, channel, limit,
                EmailAlertAlarmQueue.TimeType.EXACT, when, when,
                EmailAlertAlarmQueue.TimeType.UNKNOWN, when, when);
        }
        #endregion

        #region Device Search

        /// <summary>
        /// Search the known devices, start a current-value download for each reachable one,
        /// and wait for the downloads to finish.
        /// </summary>
        private void DoDeviceSearch(object obj)
        {
            List<Task> task_list = new List<Task>();
            // We allow only one task search running at any time.
            lock (this)
            {
                // Once AbortDownloading has run, no new downloads start. The timer keeps firing,
                // but each tick ends here.
                if (Aborted)
                    return;

                // The timer fires every 5 seconds whether or not the previous callback has
                // finished. This flag together with the lock keeps a second search from starting
                // while one is still in progress.
                if (_search_running)
                    return;
                _search_running = true;
                try
                {
                    for (int device_index = 0; device_index < DeviceDatabase.Instance.Devices.Count; ++device_index)
                    {
                        try
                        {
                            DeviceData dev = DeviceDatabase.Instance.Devices[device_index];
                            if (dev != null)
                            {
                                DeviceStatus device_status = GetDeviceStatus(dev.ID);
                                // A device whose previous download task has not yet cleared its
                                // Action is skipped. This means at most one download is in flight
                                // per device.
                                if (device_status.Downloading)
                                    continue;

                                // The flag is recomputed on every search, so a device dropped from
                                // the schedules is monitored again on the next tick.
                                device_status.DownloadedElsewhere = false;

                                // Skip if this device is being downloaded by another service
                                try
                                {
                                    foreach (DownloadSchedule sched in DownloadDatabase.Instance.Schedules)
                                    {
                                        if (sched.DeviceDataID == dev.ID)
                                        {
                                            device_status.DownloadedElsewhere = true;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                // If reading the schedules throws, the flag stays false and the
                                // device is downloaded here anyway.
                                if (device_status.DownloadedElsewhere)
                                    continue;

                                DeviceLinkHandle device_link_info = null;

                                try
                                {
                                    device_link_info = DeviceLinkDatabase.Instance.Get(dev.ID);
                                }
                                catch (Exception)
                                {
                                    device_link_info = null;
                                }
                                if (device_link_info == null)
                                {
                                    // A lost link is logged only on the first failure. LossLogged
                                    // stays set until a later search finds a link again, so a
                                    // device that stays unreachable is logged once, not every 5
                                    // seconds.
                                    if (device_status != null && !device_status.LossLogged)
                                    {
                                        Debug.log("EmailAlert: Lost communication with device " + dev.Name);
                                        device_status.LossLogged = true;
                                    }
                                    continue;
                                }
                                device_status.LossLogged = false;
                                try
                                {
                                    BranoRaDownloadAction action = new BranoRaDownloadAction(device_status.DeviceID, null);
                                    action.DownloadDeviceInfo = true;
                                    action.DownloadCurrent = true;
                                    // Action must be set before the task starts. The task reads
                                    // it, and Downloading depends on it being non-null.
                                    device_status.Action = action;
                                    task_list.Add(Task.Factory.StartNew(_action, device_status));
                                }
                                catch (Exception ex)
                                {
                                    Debug.log("Unable to add task to download from device " + dev.Name + ".  " +
                                        ex.Message + Environment.NewLine + ex.StackTrace);
                                    try
                                    {
                                        // If the task could not be started, Action is cleared
                                        // here. Otherwise Downloading would stay true and the
                                        // device would be skipped forever.
                                        device_status.Action = null;
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.log("Exception while checking a device: " + ex.Message + Environment.NewLine + ex.StackTrace);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.log("Exception " + ex.ToString() + Environment.NewLine + ex.StackTrace);
                }
                // This is reached even when the device loop throws, because that exception is
                // caught above. Without this reset, every later timer tick would return early and
                // the search would never run again.
                _search_running = false;
            }
            // The wait happens outside the lock so that AbortDownloading, which also locks this
            // object, can run and abort the in-flight downloads while this tick is still waiting
            // for them.
            if (task_list.Count > 0)
            {
                Task[] tasks = task_list.ToArray();
                try
                {
                    // The wait blocks this timer callback until every device download finishes.
                    // Later timer ticks that arrive in the meantime return at once, because
                    // Downloading is still true for each device whose task is running.
                    Task.WaitAll(tasks);
                }
                catch (AggregateException ae)
                {
                    ae.Handle(x =>
                    {
                        Debug.log("Exception " + x.ToString() + Environment.NewLine + x.StackTrace);
                        return true;
                    });
                }
            }
        }
        #endregion

        #region Subclasses

        /// <summary>
        /// Structure used within this class to store last-known information
        /// about a device.
        /// </summary>
        private class DeviceStatus
        {
            #region Member Data
            /// <summary>
            /// Device whose status info this is
            /// </summary>
            private int _device_id;
            /// <summary>
            /// Set to true when we have tried to communicate with a device and not yet 
            /// succeeded.  Used to throttle back messages in the log.
            /// </summary>
            private bool _loss_logged;
            /// <summary>
            /// Set to true when we determine that this device is scheduled to be downloaded
            /// by a different service or remote client.
            /// </summary>
            private bool _downloaded_elsewhere;
            /// <summary>
            /// Latest downloaded sample.
            /// </summary>
            private DeviceCurrent _current;

            /// <summary>
            /// Current download action for this device, if there is one.
            /// </summary>
            private BranoRaDownloadAction _action;
            #endregion
            #region Constructors

            public DeviceStatus(int device_id)
            {
                _device_id = device_id;
                _loss_logged = false;
                _downloaded_elsewhere = false;
                _current = new DeviceCurrent();
                _action = null;
            }
            #endregion
            #region Properties

            /// <summary>
            /// ID of the device whose status this is.
            /// </summary>
            public int DeviceID
            {
                get { return _device_id; }
            }

            /// <summary>
            /// Test whether a download is currently in progress for this device.
            /// </summary>
            public bool Downloading
            {
                get
                {
                    if (_action != null)
                        return true;
                    return false;
                }
            }

            /// <summary>
            /// True when this device has already logged a communications failure
            /// </summary>
            public bool LossLogged
            {
                get { return _loss_logged; }

                set { _loss_logged = value; }
            }
            /// <summary>
            /// True when we determine that this device is scheduled to be downloaded
            /// by some other service or client.
            /// </summary>
            public bool DownloadedElsewhere
            {
                get { return _downloaded_elsewhere; }

                set { _downloaded_elsewhere = value; }
            }

            /// <summary>
            /// Latest DeviceCurrent sample downloaded from the device.
            /// </summary>
            public DeviceCurrent Current
            {
                get { return _current; }

                set { _current = value; }
            }

            /// <summary>
            /// DownloadAction object.
            /// </summary>
            public BranoRaDownloadAction Action
            {
                get { return _action; }

                set { _action = value; }
            }
            #endregion
        }
        #endregion

        public EmailAlertThread()
        {
            _aborted = false;
            _last_known = new Hashtable();
            _action = new Action<object>(obj =>
            {
                DeviceStatus dev_status = (DeviceStatus)obj;
                try
                {
                    // Execute the download action
                    dev_status.Action.Execute();
                    // A null sample, for example from an aborted or failed download, leaves the
                    // previous sample in place. The next successful download is then compared
                    // against the older data.
                    AddCurrent(dev_status, dev_status.Action.Current);
                }
                finally
                {
                    // Clear the action variable when the thread exits
                    dev_status.Action = null;
                }
            });
            _search_running = false;
            // The timer fires the first search immediately and then every 5000 ms. Because the
            // timer is created in the constructor, searches run from the moment the singleton
            // exists.
            _timer = new Timer(DoDeviceSearch, null,
                0, 5000);

            // Add this object to the shutdown routines
            BranoRaExit.AddCallback(AbortDownloading);
        }
        #region Abort

        /// <summary>
        /// Call this method to abort any download actions in progress.
        /// </summary>
        public void AbortDownloading()
        {
            lock (this)
            {
                // A repeated shutdown call does nothing, so each running action is aborted at most
                // once.
                if (_aborted)
                    return;

                _aborted = true;
                // The loop runs under the same lock as the device search. This keeps _last_known
                // from being changed while it is being enumerated, and no new actions are added
                // while the loop runs.
                foreach (DictionaryEntry entry in _last_known)
                {
                    DeviceStatus dev_status = (DeviceStatus)entry.Value;
                    // Held once, as a finishing download clears it.
                    BranoRaDownloadAction action = dev_status.Action;
                    if (action != null)
                        action.AbortActions(true);
                }
            }
        }

        #endregion
    }
}
