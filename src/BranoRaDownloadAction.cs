using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BranoRa
{
    /// <summary>
    /// Download action during download queue
    /// </summary>
    public class BranoRaDownloadAction
    {
        // Action request parameters
        public delegate void CompleteCallbackDelegate(BranoRaDownloadAction action, Exception e);
        /// <summary>
        /// One queued or running download for one device: it optionally fetches info blocks, status
        /// and stored samples, then feeds the samples to chart curves.
        /// </summary>
        CompleteCallbackDelegate _complete_callback;
        int _device_data_id;
        List<BranoRaDownloadActionList> _action_lists;

        // Destination chart
        ChartData _chart;

        // A list of curves that we've instantiated
        List<List<Curve>> _curves;

        // Downloaded action results
        DeviceInfo _device_info;
        DeviceSensorInfoList _sensor_info;
        DeviceAlarmInfo _alarm_info;
        DeviceDebugInfo _debug_info;
        int _port;
        int _current_port;
        DateTime _selected_start;
        DateTime _selected_last;
        List<DateTime> _start;
        /// <summary>
        /// Per-port lists below are indexed by port number and sized to SensorInfoList.Count() when
        /// a data download starts.
        /// </summary>
        List<int> _num_samples;
        List<List<BranoRaItem>> _items;
        List<bool> _port_downloaded;
        DeviceCurrent _current;

        /// <summary>
        /// Not read or written anywhere in this class.
        /// </summary>
        int _msec_to_timeout;

        // Download flags
        bool _download_device_info;
        bool _download_sensor_info;
        bool _download_alarm_info;
        bool _download_debug_info;
        bool _download_data;
        bool _download_all_data;
        bool _download_current;
        bool _reboot_to_bootloader;

        // Flag set once action has been asked to abort
        bool _download_aborted;

        // Flag set once action has completed
        bool _complete;

        // Any exception that occurred during the action
        Exception _exception;

        // Thread and synchronization objects
        Thread _execute_thread;
        /// <summary>
        /// Set once Execute has finished, so a waiter that arrives after PulseAll does not block
        /// the full 5 seconds.
        /// </summary>
        bool _execute_sync_pulsed;
        object _execute_sync;

        // Interface database
        DeviceLinkHandle _device_link_handle;

        /// <summary>
        /// Creates a new, unexecuted, download action
        /// </summary>
        /// <param name="device">Device to execute action on</param>
        public BranoRaDownloadAction(int device_data_id, ChartData chart_data_destination)
        {
            // All state starts out as "nothing to do": every flag is false and every result null,
            // so callers opt in to each download part.
            _execute_sync_pulsed = false;
            _execute_sync = new object();
            _execute_thread = null;

            ActionLists = new List<BranoRaDownloadActionList>();
            CompleteCallback = null;
            _device_data_id = device_data_id;
            ChartData = chart_data_destination;
            Curves = null;
            DeviceInfo = null;
            SensorInfoList = null;
            AlarmInfo = null;
            DebugInfo = null;
            Current = null;
            // -1 means all ports are downloaded in turn; see Port.
            Port = -1;
            _current_port = -1;
            // Placeholder range; callers set SelectedStart and SelectedLast for DownloadData, and
            // DownloadAllData ignores them.
            SelectedStart = DateTime.Now;
            SelectedLast = DateTime.Now;
            Start = null;
            NumSamples = null;
            Items = null;
            PortDownloaded = null;
            DownloadDeviceInfo = false;
            DownloadSensorInfoList = false;
            DownloadAlarmInfo = false;
            DownloadDebugInfo = false;
            DownloadData = false;
            DownloadAllData = false;
            DownloadCurrent = false;
            RebootToBootloader = false;
            Aborted = false;
            Complete = false;
            Exception = null;
            DeviceLinkHandle = null;

            // Subscribe to the device removed event so this action can be properly aborted; the
            // handler is detached when the action completes or its device goes
            DeviceDatabase.Instance.DeviceRemoved += new DeviceDatabase.DeviceRemovedEventHandler(Instance_DeviceRemoved);
        }

        /// <summary>
        /// The handler is detached when the matching device goes, and at completion; removing a
        /// delegate built from the same target and method unsubscribes it.
        /// </summary>
        private void Instance_DeviceRemoved(DeviceDatabase sender, int device_data_id)
        {
            if (device_data_id == _device_data_id)
            {
                // Set before aborting so the completion callback receives this reason instead of
                // the generic abort.
                Exception = new Exception("Device was deleted before download completed");
                sender.DeviceRemoved -= new DeviceDatabase.DeviceRemovedEventHandler(Instance_DeviceRemoved);
                AbortActions();
            }
        }

        /// <summary>
        /// The call back called when the
        /// action completes.  The callback
        /// can be null.
        /// </summary>
        public CompleteCallbackDelegate CompleteCallback
        {
            get { return _complete_callback; }
            private set { _complete_callback = value; }
        }

        /// <summary>
        /// The device for download action
        /// </summary>
        public int DeviceDataID
        {
            get { return _device_data_id; }
        }

        /// <summary>
        /// Device link handle
        /// </summary>
        DeviceLinkHandle DeviceLinkHandle
        {
            get { return _device_link_handle; }
            set { _device_link_handle = value; }
        }

        /// <summary>
        /// Returns a new device link handle for device
        /// </summary>
        DeviceLinkHandle NewDeviceLinkHandle
        {
            get
            {
                // The handle is fetched again on every access, and the field keeps the latest one
                // so AbortActions can reach the live connection.
                _device_link_handle = DeviceLinkDatabase.Instance.Get(_device_data_id);

                // If it exists, return new else thrown filure
                if (DeviceLinkHandle == null)
                    throw new Exception("Unable to communcation with device.  Probably the device isn't connected.");
                return DeviceLinkHandle;
            }
        }

        /// <summary>
        /// Returns Name for the device
        /// </summary>
        public string DeviceName
        {
            get
            {
                DeviceData data = DeviceDatabase.Instance.Get(_device_data_id);
                // An unknown device or an unnamed device gives an empty string, never null.
                if (data == null || data.Name == null)
                    return "";
                else
                    return data.Name;
            }
        }

        /// <summary>
        /// The chart to display the downloaded data.
        /// </summary>
        public ChartData ChartData
        {
            get { return _chart; }
            private set { _chart = value; }
        }

        /// <summary>
        /// A list of all the action lists that this action
        /// is executing on.
        /// </summary>
        List<BranoRaDownloadActionList> ActionLists
        {
            get { return _action_lists; }
            set { _action_lists = value; }
        }

        /// <summary>
        /// A list of curves for this action (devices, port, channel)
        /// </summary>
        public List<List<Curve>> Curves
        {
            get { return _curves; }
            set { _curves = value; }
        }

        /// <summary>
        /// Device info handle.  Can be set to null
        /// for no download or filled in with new object
        /// for download.
        /// </summary>
        public DeviceInfo DeviceInfo
        {
            get { return _device_info; }
            set { _device_info = value; }
        }

        /// <summary>
        /// Sensor info list.  Can be set to null
        /// for no download or filled in with
        /// new object for download
        /// </summary>
        public DeviceSensorInfoList SensorInfoList
        {
            get { return _sensor_info; }
            set { _sensor_info = value; }
        }

        /// <summary>
        /// Alarm info list.  Can be set to null
        /// for no download or filled in with
        /// new object for download
        /// </summary>
        public DeviceAlarmInfo AlarmInfo
        {
            get { return _alarm_info; }
            set { _alarm_info = value; }
        }

        /// <summary>
        /// Debug info list.  Can be set to null
        /// for no download or filled in with
        /// new object for download
        /// </summary>
        public DeviceDebugInfo DebugInfo
        {
            get { return _debug_info; }
            set { _debug_info = value; }
        }

        /// <summary>
        /// Port to download from.  If negative
        /// then all available ports are downloaded sequentially
        /// </summary>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public DateTime SelectedStart
        {
            get { return _selected_start; }
            set { _selected_start = value; }
        }

        public DateTime SelectedLast
        {
            get { return _selected_last; }
            set { _selected_last = value; }
        }

        public List<DateTime> Start
        {
            get { return _start; }
            set { _start = value; }
        }

        public List<int> NumSamples
        {
            get { return _num_samples; }
            set { _num_samples = value; }
        }

        public List<List<BranoRaItem>> Items
        {
            get { return _items; }
            set { _items = value; }
        }

        public List<bool> PortDownloaded
        {
            get { return _port_downloaded; }
            set { _port_downloaded = value; }
        }

        /// <summary>
        /// Downloaded current/status
        /// </summary>
        public DeviceCurrent Current
        {
            get { return _current; }
            set { _current = value; }
        }

        /// <summary>
        /// Download device info?
        /// </summary>
        public bool DownloadDeviceInfo
        {
            get { return _download_device_info; }
            set { _download_device_info = value; }
        }

        /// <summary>
        /// Download sensor inf list?
        /// </summary>
        public bool DownloadSensorInfoList
        {
            get { return _download_sensor_info; }
            set { _download_sensor_info = value; }
        }

        /// <summary>
        /// Download alarm info?
        /// </summary>
        public bool DownloadAlarmInfo
        {
            get { return _download_alarm_info; }
            set { _download_alarm_info = value; }
        }

        /// <summary>
        /// Download debug info?
        /// </summary>
        public bool DownloadDebugInfo
        {
            get { return _download_debug_info; }
            set { _download_debug_info = value; }
        }

        /// <summary>
        /// Flag if data from selected range should
        /// be downloaded.
        /// </summary>
        public bool DownloadData
        {
            get { return _download_data; }
            set { _download_data = value; }
        }

        /// <summary>
        /// Flag if all data from logger should
        /// be downloaded.
        /// </summary>
        public bool DownloadAllData
        {
            get { return _download_all_data; }
            set { _download_all_data = value; }
        }

        /// <summary>
        /// Flag if Status/Current should
        /// be downloaded.
        /// </summary>
        public bool DownloadCurrent
        {
            get { return _download_current; }
            set { _download_current = value; }
        }

        /// <summary>
        /// Flag if device should be sent to the ROM bootloader
        /// </summary>
        public bool RebootToBootloader
        {
            get { return _reboot_to_bootloader; }
            set { _reboot_to_bootloader = value; }
        }

        /// <summary>
        /// Indicates abort of download
        /// </summary>
        public bool Aborted
        {
            get { return _download_aborted; }
            private set { _download_aborted = value; }
        }

        /// <summary>
        /// Indicates any exception that
        /// occurred during the download
        /// process (null for no exception).
        /// If the exception is non-null, then
        /// the result of the download isn't
        /// valid and should be discarded.
        /// </summary>
        public Exception Exception
        {
            get { return _exception; }
            private set { _exception = value; }
        }

        /// <summary>
        /// Sets completion flag.  When the
        /// complete flag is set, the action
        /// is removes itself from all action
        /// lists to which it has been enqueued
        /// and calls the complete callback.
        /// If completion recurses for some
        /// reason, it will dead lock while
        /// trying to remove itself from the
        /// non-recursive mutex of each of the
        /// BranoRaDownloaderALtionLists.
        /// </summary>
        bool Complete
        {
            get { return _complete; }
            set
            {
                // The same list lock is taken by AddActionList, so an action cannot be enqueued
                // while it is completing.
                lock (ActionLists)
                {
                    // Only the first false-to-true change runs the teardown and callback; setting
                    // it true again does nothing.
                    if (!_complete && value)
                    {
                        foreach (BranoRaDownloadActionList a in ActionLists)
                            a.RemoveAction(this);
                        DeviceDatabase.Instance.DeviceRemoved -= new DeviceDatabase.DeviceRemovedEventHandler(Instance_DeviceRemoved);
                        // A new empty list replaces the old one after removal, so later
                        // completions have no lists to touch.
                        ActionLists = new List<BranoRaDownloadActionList>();

                        // Finalize curves
                        CurvesAreComplete();

                        // Flag calback (may be null)
                        if (CompleteCallback != null)
                        {
                            // Runs inside the ActionLists lock on the thread that completed the
                            // action.
                            CompleteCallback(this, Exception);
                        }
                    }
                }

                // Assigned outside the lock and after the callback, so during the callback
                // Complete still reads false.
                _complete = value;
            }
        }


        /// <summary>
        /// Enqueues action to list.  The
        /// action will be placed on the queue
        /// as soon as the queue has space.
        /// If event has already completed, it will
        /// not be added.
        /// </summary>
        /// <param name="action_list"></param>
        private void AddActionList(BranoRaDownloadActionList action_list)
        {
            lock (ActionLists)
            {
                // An action that is already complete is never enqueued, so a finished action
                // cannot sit in a list.
                if (Complete)
                    return;
                ActionLists.Add(action_list);
                // Enqueuing also raises the list's Started event, still under this action's list
                // lock.
                action_list.AddAction(this);
            }
        }

        /// <summary>
        /// Creates single curve if it's not already done
        /// </summary>
        /// <param name="port">Port of device to instantiate curves for</param>
        private void AddCurveIfNeeded(int port)
        {
            // Make all ports
            if (Curves == null)
            {
                // The outer list gets one slot per port, sized once from SensorInfoList; ports
                // without curves keep null.
                Curves = new List<List<Curve>>();
                for (int i = 0; i < SensorInfoList.Count(); i++)
                    Curves.Add(null);
            }
            if (Curves[port] == null)
                Curves[port] = new List<Curve>();

            // Initialize curves for port
            for (int channel = 0; channel < SensorInfoList[port].Channels.Count(); channel++)
            {
                // If curve doesn't exist, make it
                if (Curves[port].Count <= channel)
                    Curves[port].Add(null);

                // Instantiate curve if needed
                if (Curves[port].Count <= channel || Curves[port][channel] == null)
                {
                    string curve_label = DeviceDatabase.Instance.CurveName(DeviceDataID, SensorInfoList[port], port, channel);
                    // One curve per channel of the port; the label comes from the device database
                    // so naming stays in one place.
                    Curves[port][channel] = new Curve(DeviceDataID, port, channel, SensorInfoList[port], curve_label);

                    if (ChartData != null)
                        ChartData.AddCurve(Curves[port][channel]);
                }
            }
        }

        /// <summary>
        /// Removes the curves associated with the port
        ///       /or if empty removes those with no points
        /// from the chart.
        /// </summary>
        /// <param name="port"></param>
        private void RemoveCurvesFromChart(int port, bool empty)
        {
            if (ChartData != null && Curves[port] != null)
            {
                // The loop bound also guards against a missing or shorter sensor list, so the
                // method may run before sensor info exists.
                for (int chan = 0; SensorInfoList != null && SensorInfoList.Count() > port && SensorInfoList[port].Channels != null && chan < SensorInfoList[port].Channels.Count(); chan++)
                {
                    if (Curves[port][chan] != null)
                    {
                        // If isn't empty flag not empty
                        if ((empty && Curves[port][chan].NumPoints == 0) || !empty)
                        {
                            ChartData.RemoveCurve(Curves[port][chan]);
                            // The slot is cleared so AddCurveIfNeeded would build a new curve for
                            // the channel.
                            Curves[port][chan] = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the curves associated with this action
        /// from the chart.
        /// </summary>
        public void RemoveCurvesFromChart()
        {
            // Nothing was plotted yet, so there is nothing to remove.
            if (Curves == null)
                return;
            for (int i = 0; i < Curves.Count; i++)
                RemoveCurvesFromChart(i, false);
        }

        /// <summary>
        /// Removes the curves associated with this action
        /// that are empty.  Non empty curves are not removed
        /// </summary>
        public void RemoveEmptyCurvesFromChart()
        {
            if (Curves == null)
                return;
            for (int i = 0; i < Curves.Count; i++)
                RemoveCurvesFromChart(i, true);
        }

        /// <summary>
        /// Download callback called when a block of items has been
        /// downloaded from the device or an exception occurred during
        /// the download.
        /// </summary>
        /// <param name="info">Data that was just downloaded</param>
        /// <param name="e">Exception if an exception occurred while downloading the data</param>
        private void DownloadBlockHandler(DeviceCom device, DeviceDownloadInfo info, Exception e)
        {
            // Blocks arriving after completion are dropped so results and curves stay as they were
            // when the callback ran.
            if (Complete)
                return;

            if (e == null)
            {
                DeviceSensorData data = (DeviceSensorData)info;
                // The block is added to the port currently being fetched; _current_port must be
                // set before blocks arrive.
                Items[_current_port].AddRange(data.Items);
                if (Curves != null && Curves.Count() > _current_port && Curves[_current_port] != null)
                {
                    for (int channel = 0; channel < SensorInfoList[_current_port].Channels.Count(); channel++)
                    {
                        Curves[_current_port][channel].AddDownloadItems(Start[_current_port], data.Items);
                    }
                }
            }
        }

        /// <summary>
        /// Executes the download action in the background (non-blocking)
        /// </summary>
        /// <param name="complete_callback">Callback to call when the action is complete (may be null)</param>
        public void BeginExecute(CompleteCallbackDelegate complete_callback)
        {
            // An action runs on at most one thread; a second BeginExecute throws.
            if (_execute_thread != null)
                throw new Exception("BeginExecute has already been called");
            CompleteCallback = complete_callback;
            _execute_thread = new Thread(Execute);
            _execute_thread.Name = "Download Action Thread";
            _execute_thread.Start();
        }

        /// <summary>
        /// Check abort state
        /// </summary>
        private void CheckAborted()
        {
            if (Aborted)
            {
                throw new Exception("Download aborted");
            }
        }

        /// <summary>
        /// Executes the download in the calling thread.
        /// </summary>
        public void Execute()
        {
            if (_execute_thread != null)
            {
                // Only threaded runs are registered in the shared list; a synchronous Execute is
                // not visible to DownloadInProgress or to abort by device.
                AddActionList(BranoRaDownloadActionList.Instance);
            }
            try
            {
                // Abort is checked between every step; a set flag throws, and the catch below
                // turns that into a completed action with an exception.
                CheckAborted();

                // Download device info
                if (DownloadDeviceInfo)
                    DeviceInfo = NewDeviceLinkHandle.DownloadDeviceInfo();
                CheckAborted();

                // Download sensor info
                if (DownloadSensorInfoList)
                    SensorInfoList = NewDeviceLinkHandle.DownloadSensorInfo();
                CheckAborted();

                // Download alarm info
                if (DownloadAlarmInfo)
                    AlarmInfo = NewDeviceLinkHandle.DownloadAlarmInfo();
                CheckAborted();

                // Download debug info
                if (DownloadDebugInfo)
                    DebugInfo = NewDeviceLinkHandle.DownloadDebugInfo();
                CheckAborted();

                // Download current
                if (DownloadCurrent)
                    Current = NewDeviceLinkHandle.DownloadCurrent();
                CheckAborted();

                // Reboot if requested
                if (RebootToBootloader)
                    NewDeviceLinkHandle.RebootToBootloader();
                CheckAborted();

                // Download data
                if (DownloadData || DownloadAllData)
                {
                    // Sample times and port counts come from both structures, so they must be
                    // downloaded in this action or assigned before it.
                    if (DeviceInfo == null || SensorInfoList == null)
                        throw new Exception("If you want to download data without device/sensor info, then set them manually");
                    Items = new List<List<BranoRaItem>>();
                    for (int i = 0; i < SensorInfoList.Count(); i++)
                        Items.Add(new List<BranoRaItem>());

                    NumSamples = new List<int>();
                    for (int i = 0; i < SensorInfoList.Count(); i++)
                        NumSamples.Add(0);

                    Start = new List<DateTime>();
                    for (int i = 0; i < SensorInfoList.Count(); i++)
                        Start.Add(DateTime.Now);

                    PortDownloaded = new List<bool>();
                    for (int i = 0; i < SensorInfoList.Count(); i++)
                        PortDownloaded.Add(false);

                    // With Port < 0, curves are made for every port up front so all channels show
                    // on the chart before any data arrives.
                    if (Port < 0)
                    {
                        for (int port = 0; port < SensorInfoList.Count(); port++)
                            AddCurveIfNeeded(port);
                    }
                    else
                        AddCurveIfNeeded(Port);

                    // Figure out port to download
                    _current_port = Port;

                    // Download the data
                    while (true)
                    {
                        CheckAborted();

                        // Scan for next port
                        if (Port < 0)
                        {
                            // Picks the first port not yet fetched that holds samples; if there is
                            // none, _current_port ends equal to the port count.
                            for (_current_port = 0; _current_port < SensorInfoList.Count(); _current_port++)
                            {
                                if (!PortDownloaded[_current_port] && SensorInfoList[_current_port].NumSamples() > 0)
                                    break;
                            }
                        }
                        else
                        {
                            // A single requested port is fetched once; the second pass through the
                            // loop completes the action.
                            if (PortDownloaded[_current_port])
                            {
                                Complete = true;
                                return;
                            }
                        }

                        // If we didn't find a port, then flag complete
                        // else flag port is being downloaded
                        if (_current_port == SensorInfoList.Count())
                        {
                            Complete = true;
                            return;
                        }

                        // Download all data?
                        if (DownloadAllData)
                        {
                            Start[_current_port] = SensorInfoList[_current_port].StartTime;
                            NumSamples[_current_port] = SensorInfoList[_current_port].NumSamples();
                        }

                        // Find times
                        else
                        {
                            // Round selected start back to nearest second
                            Start[_current_port] = new DateTime(
                                SelectedStart.Year, SelectedStart.Month, SelectedStart.Day,
                                SelectedStart.Hour, SelectedStart.Minute, SelectedStart.Second);

                            // Clip start to lower limit
                            if (Start[_current_port] < SensorInfoList[_current_port].StartTime)
                                Start[_current_port] = SensorInfoList[_current_port].StartTime;

                            // Round start to store rate
                            long seconds = (long)(Start[_current_port].Subtract(SensorInfoList[_current_port].StartTime).TotalSeconds + 0.5);
                            // Rounds the start up to the next stored sample. Example: StorePeriod
                            // 60 and 130 s after logger start gives (130+59)/60*60 = 180 s.
                            if (SensorInfoList[_current_port].StorePeriod > 1)
                                seconds =
                                    ((seconds + SensorInfoList[_current_port].StorePeriod - 1) /
                                     SensorInfoList[_current_port].StorePeriod) * SensorInfoList[_current_port].StorePeriod;
                            Start[_current_port] = SensorInfoList[_current_port].StartTime.AddSeconds(seconds);

                            // Round selected end back to nearest second
                            DateTime selected_last = new DateTime(
                                SelectedLast.Year, SelectedLast.Month, SelectedLast.Day,
                                SelectedLast.Hour, SelectedLast.Minute, SelectedLast.Second);

                            // Clip last to upper limit
                            if (selected_last > SensorInfoList[_current_port].LastTime)
                                selected_last = SensorInfoList[_current_port].LastTime;

                            // If we have data...
                            if (selected_last >= Start[_current_port])
                            {
                                // Round end down to store rate
                                seconds =
                                    (((long)(selected_last.Subtract(SensorInfoList[_current_port].StartTime).TotalSeconds + 0.5)) / SensorInfoList[_current_port].StorePeriod)
                                        * SensorInfoList[_current_port].StorePeriod;
                                // Rounds the end down to a stored sample, so with period 60 an end
                                // at 250 s becomes 240 s.
                                selected_last = SensorInfoList[_current_port].StartTime.AddSeconds(seconds);

                                // Compute number of samples
                                int seconds_to_download = (int)selected_last.Subtract(Start[_current_port]).TotalSeconds;
                                // Both ends included: 180 s to 240 s with period 60 is 60/60+1 = 2
                                // samples.
                                if (seconds_to_download >= 0 && SensorInfoList[_current_port].StorePeriod > 0)
                                    NumSamples[_current_port] = seconds_to_download / SensorInfoList[_current_port].StorePeriod + 1;
                                else
                                    NumSamples[_current_port] = 0;
                            }
                            else
                                NumSamples[_current_port] = 0;
                        }
                        // Marked before fetching, so a port whose fetch fails or has zero samples
                        // is never picked again.
                        PortDownloaded[_current_port] = true;

                        if (NumSamples[_current_port] > 0)
                        {
                            // Fetched in blocks of at most 1000 samples; each block starts
                            // StorePeriod*sample seconds after the port's start time, so 2500
                            // samples give blocks of 1000, 1000 and 500.
                            for (int sample = 0; sample < NumSamples[_current_port]; sample += 1000)
                            {
                                // Abort?
                                CheckAborted();

                                DateTime sample_time = Start[_current_port].AddSeconds(SensorInfoList[_current_port].StorePeriod * sample);
                                int num_samples = NumSamples[_current_port] - sample;
                                if (num_samples > 1000)
                                    num_samples = 1000;
                                DeviceSensorData data =
                                    NewDeviceLinkHandle.DownloadData(null, _current_port, sample_time, num_samples, DeviceInfo, SensorInfoList);
                                Items[_current_port].AddRange(data.Items);
                                if (Curves != null && Curves.Count() > Port && Curves[_current_port] != null)
                                {
                                    for (int channel = 0; channel < SensorInfoList[_current_port].Channels.Count(); channel++)
                                        Curves[_current_port][channel].AddDownloadItems(sample_time, data.Items);
                                }
                            }
                        }
                        // This happens when there are no samples but there is data in the logger
                        else
                        {
                            // Remove curves that have no valid data
                            RemoveCurvesFromChart(_current_port, false);
                        }

                        // If port has been downloaded, pick it up by going through loop finding port
                        if (Port >= 0)
                            break;
                    }
                }

                // Success
                Complete = true;
            }
            catch (Exception e)
            {
                // Result and completion are set under the sync lock that AbortActions waits on.
                lock (_execute_sync)
                {
                    // A reason set already, such as the device's removal, is kept.
                    if (Exception == null) Exception = e;
                    Complete = true;
                }
                try { Debug.log("Caught exception in download action: " + e.Message + Environment.NewLine + e.StackTrace); }
                catch { }
                // If no thread, the exception thrown shouldn't be caught
                if (_execute_thread == null)
                    throw;
            }

            finally
            {
                // Release device link
                DeviceLinkHandle = null;

                // Tell others that we're complete
                lock (_execute_sync)
                {
                    // Pulsed in finally so a waiter in AbortActions is woken after success and
                    // after failure alike.
                    _execute_sync_pulsed = true;
                    Monitor.PulseAll(_execute_sync);
                }

                // Cleared so a later AbortActions sees no running thread; BeginExecute also
                // becomes callable again.
                _execute_thread = null;
            } // finally
        } // execute()

        /// <summary>
        /// Abort the active download.
        /// </summary>
        public void AbortActions(bool return_immediate)
        {
            // Mark download as aborted
            Aborted = true;

            // Only threaded runs are interrupted or waited for; for a synchronous run only the
            // flag is set. The thread is held here, as Execute clears the field when it ends.
            Thread execute_thread = _execute_thread;
            if (execute_thread != null)
            {
                try
                {
                    // If there is an active connection, then abort the connection
                    DeviceLinkHandle link = DeviceLinkHandle;

                    // If not Immediate Return
                    if (link != null)
                        link.AbortDownload(return_immediate);

                    // If not Immediate Return
                    if (!return_immediate)
                    {
                        // Wait for thread to abort, or 5 seconds whichever is first
                        if (!BranoRaExit.ShuttingDown)
                        {
                            // Waits at most 5 seconds for Execute to finish, then joins for at
                            // most 1 second more.
                            lock (_execute_sync)
                            {
                                if (!_execute_sync_pulsed)
                                    Monitor.Wait(_execute_sync, 5000);
                            }
                        }

                        // Join thread with 1 second timeout
                        execute_thread.Join(1000);

                        // If thread is still alive, then Abort!
                        if (execute_thread.IsAlive)
                        {
                            // A hard abort stops Execute before its own completion, so Complete is
                            // set here to still detach from lists and run the callback.
                            Debug.log("Download action background thread refused to exit after 5 seconds.  Doing hard abort.");

                            execute_thread.Abort();
                            Complete = true;
                        }

                        // Thread no longer running
                        _execute_thread = null;
                    }
                }
                catch (Exception e)
                {
                    try { Debug.log("Caught exception during abort: " + e.Message + Environment.NewLine + e.StackTrace); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Calls AbortActions(false) which is the previous behavior
        /// </summary>
        public void AbortActions() { AbortActions(false); }

        /// <summary>
        /// Mark all curves as being completed
        /// meaning they aren't "building"
        /// </summary>
        public void CurvesAreComplete()
        {
            if (Curves != null)
            {
                for (int i = 0; i < Curves.Count; i++)
                    if (Curves[i] != null)
                    {
                        for (int c = 0; c < Curves[i].Count; c++)
                            if (Curves[i][c] != null)
                                Curves[i][c].Building = false;
                    }
            }
        }

    }

}
