/*
 * Serializes all use of one device behind a one-slot semaphore and an object monitor, opens the
 * DeviceCom lazily on first use, and re-raises its download events with the link as sender. Each
 * download and the reboot, unless served from cache, goes through GetAndLockDevice, which runs
 * OpenAndLockDevice, then the DeviceCom call, then UnlockDevice in a finally block. Callers
 * identify themselves with a DeviceLinkHandle whose Abort flag and state drive the lock wait and
 * AbortDownload. Device info, sensor info and current values are cached by result type and checked
 * both before and after taking the device lock. Where both locks are needed, the semaphore is
 * taken before _sync, and CloseDevice is one-way: opening afterwards throws.
 */
using System;
using System.Configuration;
using System.Threading;
using BranoRa;

namespace BranoRa
{
    // The DeviceLink class allows accessing and downloading data
    // from a device attached to a port.
    //
    // Only one thread at a time is allowed to operate the device.  Other
    // threads that call methods in this class while the device is locked
    // wait until it is released or their download is aborted.
    public class DeviceLink : ConfigurationElement
    {
        /// <summary>
        /// Signatures for the events below; the sender passed is this link, never the underlying
        /// DeviceCom.
        /// </summary>
        public delegate void DeviceClosedDelegate(DeviceLink sender);
        public delegate void DeviceOpenedDelegate(DeviceLink sender);
        /// <summary>
        /// Used by both completion events; info and e are passed through unchanged from the
        /// matching DeviceCom event.
        /// </summary>
        public delegate void DownloadCompleteDelegate(DeviceLink sender, DeviceDownloadInfo info, Exception e);

        public event DeviceClosedDelegate DeviceClosedEvent;
        public event DeviceOpenedDelegate DeviceOpenedEvent;
        /// <summary>
        /// Raised from _device_DownloadComplete only for the DeviceCom currently held by Device,
        /// with _sync held while handlers run; DownloadBlockComplete works the same way for each
        /// block.
        /// </summary>
        public event DownloadCompleteDelegate DownloadComplete;
        public event DownloadCompleteDelegate DownloadBlockComplete;

        /// <summary>
        /// Port given at construction, used only to build a stream when the device is opened
        /// without an unsolicited stream; the public DevicePort property reads the live stream
        /// instead.
        /// </summary>
        private DevicePort _device_port; // The port
        private DeviceData _device_data;
        private DeviceCom _device_com;
        /// <summary>
        /// When set, it is reused for every open instead of a factory stream and Unsolicited
        /// reports true; MergeLinks may replace it.
        /// </summary>
        private BranoRaStream _stream; // Optional unsolicited data stream
        /// <summary>
        /// Its count is at most one and it is not reentrant, so a thread holding it must release it
        /// before calling anything that waits on it again, such as CloseDevice.
        /// </summary>
        private Semaphore _device_lock; // Provides exclusive access to _device_com
        private object _sync; // Provides exclusive access to the DeviceLink object.
        /// <summary>
        /// Set once by CloseDevice and never cleared; afterwards OpenAndLockDevice refuses to open.
        /// </summary>
        private bool _device_closed;

        private object _info_cache_lock;
        /// <summary>
        /// Holds DeviceInfo and DeviceSensorInfoList keyed by their type, expiring after
        /// InfoCacheTimeout, and is replaced by an empty cache whenever Device is assigned.
        /// </summary>
        private Cache<Type, DeviceDownloadInfo> _info_cache; // A cache for device info.

        private object _current_cache_lock;
        /// <summary>
        /// Holds the single DeviceCurrent entry under its own type, expiring after CurrentTimeout;
        /// it is also reset when Device is assigned.
        /// </summary>
        private Cache<Type, DeviceCurrent> _current_cache; // A cache for device current value info.

        // Create a new device link that wraps API communication and download
        // with DevicePort, which is the underlying hardware connection.
        //
        // In addition to the DevicePort a BranoRaStream may be specified.
        public DeviceLink(DevicePort device_port, BranoRaStream stream = null)
        {
            // Tracks whether the semaphore is held, so the finally block can release it if
            // something throws between the lock and the unlock.
            bool device_locked = false;
            DeviceLinkHandle device_handle = null;
            try
            {
                // Registers CloseDevice to run at shutdown; CloseDevice removes the registration
                // again.
                BranoRaExit.AddCallback(new BranoRaExit.ShutdownCallbackDelegate(CloseDevice));

                _device_port = device_port;
                _device_data = null;
                _device_com = null;
                _stream = stream;

                _device_lock = new Semaphore(1, 1);
                _sync = new object();

                _info_cache_lock = new object();
                _info_cache = new Cache<Type, DeviceDownloadInfo>(global::BranoRa.Properties.Settings.Default.InfoCacheTimeout);

                _current_cache_lock = new object();
                _current_cache = new Cache<Type, DeviceCurrent>(global::BranoRa.Properties.Settings.Default.CurrentTimeout);

                DeviceClosedEvent = null;
                DeviceOpenedEvent = null;
                DownloadComplete = null;

                _device_closed = false;

                // Opens the device once and releases it straight away, so Device and DeviceData
                // are filled before the link is registered; DeviceLinkDatabase.Add reads
                // DeviceData.ID.
                device_handle = GetHandle();
                GetAndLockDevice(device_handle);
                device_locked = true;
                UnlockDevice(device_handle);
                device_locked = false;

                // The database may not keep this link: if another link already serves the same
                // device ID, that link takes over this one's stream instead.
                DeviceLinkDatabase.Instance.Add(this);
            }
            catch (Exception e)
            {
                // Failures are only logged, so construction never throws; if the failure comes
                // before Add, the link is not registered and may be left without a Device or
                // DeviceData.
                Debug.log(e.Message + Environment.NewLine + e.StackTrace);
            }
            finally
            {
                if (device_locked)
                {
                    try
                    {
                        UnlockDevice(device_handle);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Called by DeviceLinkDatabase.Add when a second link reaches an already linked device:
        /// this link drops its own unsolicited stream and moves to the other link's connection.
        /// Holding the semaphore waits out any running operation, and _sync keeps Device stable
        /// while its stream is swapped.
        /// </summary>
        public void MergeLinks(DeviceLink link_to_kill)
        {
            _device_lock.WaitOne();
            lock (_sync)
            {
                // Try and close any existing device port, in case we had been unsolicited
                // before.
                try
                {
                    if (_stream != null)
                    {
                        try
                        {
                            _stream.Close();
                        }
                        catch (Exception e)
                        {
                            Debug.log("Error while closing stream: " + e.Message + Environment.NewLine + e.StackTrace);
                        }
                        // Cleared even if Close threw, so the old stream is not reused.
                        _stream = null;
                    }

                    // If the other link is unsolicited, take over its stream.
                    if (link_to_kill._stream != null)
                        _stream = link_to_kill._stream;

                    // With no open DeviceCom there is nothing to rewire; the next open builds its
                    // stream from _stream, or from _device_port if that is null.
                    if (Device != null)
                    {
                        // An adopted unsolicited stream wins; otherwise a fresh stream is built
                        // for the other link's DevicePort, which comes from that link's live
                        // stream and is null if it has no open device.
                        if (_stream != null)
                            Device.Stream = _stream;
                        else
                            Device.Stream = BranoRaStreamFactory.GetBranoRaStream(link_to_kill.DevicePort);
                    }
                }
                catch (Exception)
                {
                    // The semaphore is released here because the release after the lock block is
                    // skipped when an exception leaves it.
                    _device_lock.Release();
                    throw;
                }
            }
            _device_lock.Release();
        }

        public DeviceData DeviceData
        {
            get
            {
                return _device_data;
            }

            set
            {
                _device_data = value;
            }
        }

        /// <summary>
        /// Reads the port of the current DeviceCom's stream rather than _device_port, so it follows
        /// MergeLinks and is null before the first open and after CloseDevice.
        /// </summary>
        public DevicePort DevicePort
        {
            get
            {
                if (Device == null || Device.Stream == null)
                    return null;
                else
                    return Device.Stream.DevicePort;
            }
        }

        /// <summary>
        /// Comes from DeviceData, so it is null until the device has been opened and matched in
        /// DeviceDatabase.
        /// </summary>
        private DeviceComDebugForm DebugForm
        {
            get
            {
                if (_device_data == null)
                    return null;
                else
                    return _device_data.DebugForm;
            }
        }

        /// <summary>
        /// True when a stream was given at construction or adopted in MergeLinks.
        /// </summary>
        public bool Unsolicited
        {
            get
            {
                return _stream != null;
            }
        }

        /// <summary>
        /// Each call returns a new handle, so its Abort flag and state belong to one caller and
        /// aborting it leaves other callers' waits alone.
        /// </summary>
        public DeviceLinkHandle GetHandle()
        {
            return new DeviceLinkHandle(this);
        }

        /// <summary>
        /// Sets the handle's Abort flag and, unless return_immediate, polls until the handle is
        /// INACTIVE. The poll interval is a tenth of DeviceLinkLockWaitMilliseconds: with 1000 ms
        /// it is 100 ms, progress is logged after 1100 ms, 2200 ms and so on, and the wait ends
        /// once 601 checks exceed 60000 ms.
        /// </summary>
        public void AbortDownload(DeviceLinkHandle handle, bool return_immediate)
        {
            int hang_count = 0;
            int last_logged_ms = 0;
            int check_interval = global::BranoRa.Properties.Settings.Default.DeviceLinkLockWaitMilliseconds / 10;
            // The flag is only checked while waiting for the device lock; a DeviceCom call already
            // running does not receive the handle, so the handle turns INACTIVE only when that
            // call's UnlockDevice runs.
            handle.Abort = true;

            if (return_immediate)
                return;

            while (true)
            {
                // State is read under the handle lock, the same lock held by OpenAndLockDevice and
                // UnlockDevice when they change it.
                lock (handle)
                {
                    if (handle.CurrentState == DeviceLinkHandle.State.INACTIVE)
                        return;
                }

                Thread.Sleep(check_interval);
                hang_count++;

                if ((hang_count * check_interval) > 60000)
                {
                    Debug.log("Waited for 30 seconds for download on " + Device.Stream.DevicePort.Address + " to abort.  Giving up.");
                    return;
                }

                if ((hang_count * check_interval - last_logged_ms) > 1000)
                {
                    Debug.log("Waited for 1 second for download on " + Device.Stream.DevicePort.Address + " to abort");
                    last_logged_ms = hang_count * check_interval;
                }
            }
        }

        // Open the device, create the DeviceCom object, and get exclusive access
        // to the device.  This function waits while another context has the
        // device locked, until the lock is free or the handle is aborted.
        private void OpenAndLockDevice(DeviceLinkHandle handle)
        {
            // Set only after the semaphore is acquired, so the catch block releases it only when
            // this call owns it.
            bool device_locked = false;

            try
            {
                lock (handle)
                {
                    // WAITING marks the caller as queued; an abort requested earlier fails here
                    // before any wait, and the catch block turns WAITING back to INACTIVE.
                    handle.CurrentState = DeviceLinkHandle.State.WAITING;
                    if (handle.Abort)
                        throw new Exception("Download aborted");
                }

                // Waits in slices of DeviceLinkLockWaitMilliseconds so the Abort flag is rechecked
                // after each timeout; with no abort, the loop keeps waiting until the semaphore is
                // free.
                while (!_device_lock.WaitOne(global::BranoRa.Properties.Settings.Default.DeviceLinkLockWaitMilliseconds))
                {
                    lock (handle)
                    {
                        if (handle.Abort)
                        {
                            handle.CurrentState = DeviceLinkHandle.State.INACTIVE;
                            throw new Exception("Download aborted");
                        }
                    }
                }
                device_locked = true;

                lock (handle)
                {
                    // ACTIVE marks the handle as owning the semaphore until UnlockDevice sets
                    // INACTIVE.
                    handle.CurrentState = DeviceLinkHandle.State.ACTIVE;
                }

                // A final abort check after acquiring; the catch block unlocks because
                // device_locked is already true.
                if (handle.Abort)
                    throw new Exception("Download aborted");

                lock (_sync)
                {
                    // A closed link never reopens, even after it obtained the semaphore.
                    if (_device_closed)
                        throw new Exception("Attempted to open a closed device");

                    // The DeviceCom is created only when none exists; later locks reuse it.
                    if (Device == null)
                    {
                        BranoRaStream new_stream;
                        if (_stream != null)
                            new_stream = _stream;
                        else
                            new_stream = BranoRaStreamFactory.GetBranoRaStream(_device_port);

                        // Assigning through the Device setter resets both caches and subscribes to
                        // the new DeviceCom's download events.
                        Device = DeviceComFactory.GetDeviceCom(new_stream);

                        DeviceData = DeviceDatabase.Instance.Get(Device.DeviceInfo, true);

                        // If DeviceDatabase has no record for the identity the DeviceCom reports,
                        // a new one is added and bound to this link's constructor port.
                        if (DeviceData == null)
                            DeviceData = DeviceDatabase.Instance.Add(Device.DeviceInfo, _device_port);

                        if (DebugForm != null)
                            DebugForm.SetStream(new_stream);

                        try
                        {
                            // Handler exceptions are swallowed so a subscriber cannot fail the
                            // open, but a thread abort is rethrown and reaches the outer catch,
                            // which releases the device.
                            if (DeviceOpenedEvent != null)
                                DeviceOpenedEvent(this);
                        }
                        catch (System.Threading.ThreadAbortException)
                        {
                            throw;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
                // WAITING means no lock was taken, so it becomes INACTIVE; if the semaphore was
                // taken the handle is marked ACTIVE, and UnlockDevice then releases it and sets
                // INACTIVE.
                lock (handle)
                {
                    if (handle.CurrentState == DeviceLinkHandle.State.WAITING)
                        handle.CurrentState = DeviceLinkHandle.State.INACTIVE;
                    else if (device_locked)
                        handle.CurrentState = DeviceLinkHandle.State.ACTIVE;
                }

                if (device_locked)
                    UnlockDevice(handle);
                throw;
            }
        }

        /// <summary>
        /// Waits until no operation holds the device, then marks the link closed, detaches the
        /// debug form's stream, drops the DeviceCom, which clears the caches and unsubscribes from
        /// its events, and raises DeviceClosedEvent. It also runs as a shutdown callback. A second
        /// call throws after releasing the semaphore.
        /// </summary>
        public void CloseDevice()
        {
            _device_lock.WaitOne();
            lock (_sync)
            {
                try
                {
                    if (_device_closed)
                        throw new Exception("Attempted to close a closed device");

                    // Set first, so an OpenAndLockDevice that acquires the semaphore later finds
                    // it under _sync and fails instead of reopening.
                    _device_closed = true;

                    if (DebugForm != null)
                        DebugForm.SetStream(null);

                    if (Device != null)
                    {
                        Device = null;
                        try
                        {
                            if (DeviceClosedEvent != null)
                                DeviceClosedEvent(this);
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    // Runs on both the normal and the throwing path, releasing the semaphore while
                    // _sync is still held.
                    _device_lock.Release();
                }

                try
                {
                    // Not reached when the closed-device check threw, since that exception leaves
                    // the method first; errors while unregistering are ignored.
                    BranoRaExit.RemoveCallback(new BranoRaExit.ShutdownCallbackDelegate(CloseDevice));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Every assignment, even of the same DeviceCom, discards both caches, so values read from
        /// an earlier device are never returned. Event handlers move from the old DeviceCom to the
        /// new one, so only the current one reaches this link's events.
        /// </summary>
        private DeviceCom Device
        {
            get
            {
                return _device_com;
            }
            set
            {
                lock (_info_cache_lock)
                {
                    _info_cache = new Cache<Type, DeviceDownloadInfo>(global::BranoRa.Properties.Settings.Default.InfoCacheTimeout);
                }

                lock (_current_cache_lock)
                {
                    _current_cache = new Cache<Type, DeviceCurrent>(global::BranoRa.Properties.Settings.Default.CurrentTimeout);
                }

                if (_device_com != null)
                {
                    _device_com.DownloadComplete -= _device_DownloadComplete;
                    _device_com.DownloadBlockComplete -= _device_DownloadBlockComplete;
                }

                _device_com = value;

                if (_device_com != null)
                {
                    _device_com.DownloadComplete += _device_DownloadComplete;
                    _device_com.DownloadBlockComplete += _device_DownloadBlockComplete;

                    if (DebugForm != null)
                        DebugForm.SetDeviceCom(_device_com);
                }
            }
        }

        /// <summary>
        /// Events from a DeviceCom that is no longer current are dropped; handlers run while _sync
        /// is held, so Device cannot be replaced during the callback.
        /// </summary>
        private void _device_DownloadComplete(DeviceCom sender, DeviceDownloadInfo info, Exception e)
        {
            lock (_sync)
            {
                if (sender != Device)
                    return;

                if (DownloadComplete != null)
                    DownloadComplete(this, info, e);
            }
        }

        /// <summary>
        /// Same filtering and locking as _device_DownloadComplete, for per-block completion.
        /// </summary>
        private void _device_DownloadBlockComplete(DeviceCom sender, DeviceDownloadInfo info, Exception e)
        {
            lock (_sync)
            {
                if (sender != Device)
                    return;

                if (DownloadBlockComplete != null)
                    DownloadBlockComplete(this, info, e);
            }
        }

        // Open the device, and get exclusive access
        // to the device.  This function waits while another context has the
        // device locked, until the lock is free or the handle is aborted.
        // It will return the DeviceCom object on success
        private DeviceCom GetAndLockDevice(DeviceLinkHandle handle)
        {
            // On return the caller owns the semaphore and must call UnlockDevice exactly once; if
            // OpenAndLockDevice throws, it has already restored the handle and released what it
            // took.
            OpenAndLockDevice(handle);

            DeviceCom device;
            try
            {
                lock (_sync)
                {
                    device = Device;

                    // The lock can succeed with no DeviceCom present; it is released here before
                    // the error propagates.
                    if (device == null)
                    {
                        throw new Exception("Timeout occurred while attemping to open " + DeviceName + ".");
                    }
                }
            }
            catch (Exception)
            {
                UnlockDevice(handle);
                throw;
            }
            return device;
        }

        // Release a previous lock on the device taken with OpenAndLockDevice
        private void UnlockDevice(DeviceLinkHandle handle)
        {
            // The state change and the release happen together under the handle lock, so
            // AbortDownload cannot see INACTIVE while the semaphore is still held. With a maximum
            // count of one, a release without a matching lock raises SemaphoreFullException.
            lock (handle)
            {
                handle.CurrentState = DeviceLinkHandle.State.INACTIVE;
                _device_lock.Release();
            }
        }

        /// <summary>
        /// Returns the device identity from cache when fresh, otherwise asks the device, and
        /// confirms that the device on the port is still the one opened: a different type or serial
        /// number unregisters this link and throws.
        /// </summary>
        public DeviceInfo DownloadDeviceInfo(DeviceLinkHandle handle)
        {
            Debug.status("Downloading device info from " + DeviceName + ".");
            try
            {
                lock (_info_cache_lock)
                {
                    DeviceDownloadInfo cached;
                    // This first check runs without the device lock, so a cache hit never waits
                    // behind another operation.
                    if (_info_cache.TryGetValue(typeof(DeviceInfo), out cached))
                    {
                        Debug.log("Device info cache hit on from " + DeviceName + ".");
                        return (DeviceInfo)cached;
                    }
                }

                DeviceCom device = GetAndLockDevice(handle);
                bool device_lock_released = false;

                try
                {
                    lock (_info_cache_lock)
                    {
                        DeviceDownloadInfo cached;
                        // Checked again after locking because another caller may have filled the
                        // cache while this one waited; the lock is released before returning the
                        // cached value.
                        if (_info_cache.TryGetValue(typeof(DeviceInfo), out cached))
                        {
                            UnlockDevice(handle);
                            device_lock_released = true;
                            Debug.log("Device info cache hit after lock from " + DeviceName + ".");
                            return (DeviceInfo)cached;
                        }
                    }
                }
                catch (Exception)
                {
                    if (!device_lock_released) UnlockDevice(handle);
                    throw;
                }

                DeviceInfo info = null;
                try
                {
                    try
                    {
                        info = device.DownloadDeviceInfo(-1);

                        // Compares with the DeviceInfo the DeviceCom read when it was created: an
                        // incompatible type or a different serial number means another device is
                        // now on the port.
                        if (!DeviceTypeCompatible.Test(device.DeviceInfo.DeviceType, info.DeviceType) ||
                            device.DeviceInfo.SerialNumber != info.SerialNumber)
                        {
                            // Removal closes the device, which clears the link's port.
                            DevicePort changed_port = DevicePort;
                            try
                            {
                                // The lock must be released first: Remove closes this link, and
                                // CloseDevice waits on the same non-reentrant semaphore, so
                                // removing while holding it would block this thread.
                                UnlockDevice(handle);
                                device_lock_released = true;
                                DeviceLinkDatabase.Instance.Remove(DeviceData);
                            }
                            catch (Exception e)
                            {
                                // A failed removal is only logged; the device-changed exception
                                // below is thrown either way.
                                Debug.log("Caught exception while trying to remove device link due to changed device: " + e.Message + Environment.NewLine + e.StackTrace);
                            }

                            throw new Exception("The device has changed on " + changed_port.Address + "." + Environment.NewLine + "It was a " + device.DeviceInfo.DeviceType.ToString() + " serial " + device.DeviceInfo.SerialNumber.ToString() + ", but now it's " + info.DeviceType.ToString() + " serial " + info.SerialNumber.ToString());
                        }

                        lock (_info_cache_lock)
                        {
                            // Only verified info is cached.
                            _info_cache.Add(typeof(DeviceInfo), info);
                        }

                        Debug.status("Device info download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    // Skips the release when the changed-device path has already unlocked.
                    if (!device_lock_released) UnlockDevice(handle);
                }

                return info;
            }
            catch (Exception)
            {
                // Every failure, from the cache, the lock or the device, updates the status line
                // and is rethrown unchanged.
                Debug.status("Error while downloading device info from " + DeviceName + " .  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Same double-checked cache pattern as DownloadDeviceInfo but without verification; sensor
        /// info shares _info_cache and its timeout, stored under the DeviceSensorInfoList type.
        /// </summary>
        public DeviceSensorInfoList DownloadSensorInfo(DeviceLinkHandle handle)
        {
            Debug.status("Downloading sensor info from " + DeviceName + ".");
            try
            {
                lock (_info_cache_lock)
                {
                    DeviceDownloadInfo cached;
                    if (_info_cache.TryGetValue(typeof(DeviceSensorInfoList), out cached))
                    {
                        Debug.log("Sensor info cache hit from " + DeviceName + ".");
                        return (DeviceSensorInfoList)cached;
                    }
                }

                DeviceCom device = GetAndLockDevice(handle);
                bool device_lock_released = false;

                try
                {
                    lock (_info_cache_lock)
                    {
                        DeviceDownloadInfo cached;
                        if (_info_cache.TryGetValue(typeof(DeviceSensorInfoList), out cached))
                        {
                            UnlockDevice(handle);
                            device_lock_released = true;
                            Debug.log("Sensor info cache hit after lock from " + DeviceName + ".");
                            return (DeviceSensorInfoList)cached;
                        }
                    }
                }
                catch (Exception)
                {
                    if (!device_lock_released) UnlockDevice(handle);
                    throw;
                }

                DeviceSensorInfoList info = null;
                try
                {
                    try
                    {
                        info = device.DownloadSensorInfo();

                        lock (_info_cache_lock)
                        {
                            _info_cache.Add(typeof(DeviceSensorInfoList), info);
                        }

                        Debug.status("Sensor info download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    // The cache hit after locking returns before this block, so the lock is
                    // released exactly once on each path.
                    UnlockDevice(handle);
                }
                return info;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading sensor info from " + DeviceName + ".  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Not cached: every call locks the device and downloads.
        /// </summary>
        public DeviceDebugInfo DownloadDebugInfo(DeviceLinkHandle handle)
        {
            Debug.status("Downloading debug info from " + DeviceName + ".");
            try
            {
                DeviceCom device = GetAndLockDevice(handle);
                DeviceDebugInfo debug_info = null;
                try
                {
                    try
                    {
                        debug_info = device.DownloadDebugInfo();
                        Debug.status("Debug info download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    UnlockDevice(handle);
                }
                return debug_info;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading debug info from " + DeviceName + ".  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Like DownloadDebugInfo, it always goes to the device.
        /// </summary>
        public DeviceAlarmInfo DownloadAlarmInfo(DeviceLinkHandle handle)
        {
            Debug.status("Downloading alarm info from " + DeviceName + ".");
            try
            {
                DeviceCom device = GetAndLockDevice(handle);
                DeviceAlarmInfo alarm_info = null;
                try
                {
                    try
                    {
                        alarm_info = device.DownloadAlarmInfo();
                        Debug.status("Alarm info download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    UnlockDevice(handle);
                }
                return alarm_info;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading alarm info from " + DeviceName + ".  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Uses the separate current-value cache with its own CurrentTimeout, so readings can
        /// expire on a different schedule from device and sensor info.
        /// </summary>
        public DeviceCurrent DownloadCurrent(DeviceLinkHandle handle)
        {
            Debug.status("Downloading current values from " + DeviceName + ".");
            try
            {
                lock (_current_cache_lock)
                {
                    DeviceCurrent cached;
                    if (_current_cache.TryGetValue(typeof(DeviceCurrent), out cached))
                    {
                        Debug.log("Current value cache hit from " + DeviceName + ".");
                        return cached;
                    }
                }

                DeviceCom device = GetAndLockDevice(handle);
                bool device_lock_released = false;

                try
                {
                    lock (_current_cache_lock)
                    {
                        DeviceCurrent cached;
                        if (_current_cache.TryGetValue(typeof(DeviceCurrent), out cached))
                        {
                            UnlockDevice(handle);
                            device_lock_released = true;
                            Debug.log("Current value cache hit after lock from " + DeviceName + ".");
                            return cached;
                        }
                    }
                }
                catch (Exception)
                {
                    if (!device_lock_released) UnlockDevice(handle);
                    throw;
                }

                DeviceCurrent current = null;
                try
                {
                    try
                    {
                        current = device.DownloadCurrent();

                        lock (_current_cache_lock)
                        {
                            _current_cache.Add(typeof(DeviceCurrent), current);
                        }

                        Debug.status("Current value download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    UnlockDevice(handle);
                }
                return current;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading current value info from " + DeviceName + ".  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Not cached; the port, time range, DeviceInfo, sensor list and block callback are all
        /// passed to the DeviceCom as given.
        /// </summary>
        public DeviceSensorData DownloadData(DeviceLinkHandle handle, DeviceDownloadCallbackDelegate block_callback, int port, DateTime start, int num_samples, DeviceInfo device_info, DeviceSensorInfoList sensor_info)
        {
            // The status shows port + 1, so port 0 is reported as sensor 1.
            Debug.status("Downloading data from " + DeviceName + " sensor " + (port + 1).ToString() + " starting " + start.ToString("yyyy/MM/dd hh:mm:ss") + " for " + num_samples.ToString() + " samples");
            try
            {
                DeviceCom device = GetAndLockDevice(handle);
                DeviceSensorData data = null;
                try
                {
                    try
                    {
                        data = device.DownloadData(block_callback, port, start, num_samples, device_info, sensor_info);
                        Debug.status("Sample data download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    UnlockDevice(handle);
                }
                return data;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading sample data from " + DeviceName + ".  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Same lock, unlock and status pattern as the downloads, with no result returned.
        /// </summary>
        public void RebootToBootloader(DeviceLinkHandle handle)
        {
            Debug.status("Rebooting " + DeviceName + " into bootloader mode.");
            try
            {
                DeviceCom device = GetAndLockDevice(handle);
                try
                {
                    try
                    {
                        device.RebootToBootloader();
                        Debug.status("Reboot of " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    UnlockDevice(handle);
                }
            }
            catch (Exception)
            {
                Debug.status("Error while rebooting " + DeviceName + " to bootloader.  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Empty until DeviceData is set, so status lines before the first open name no device.
        /// </summary>
        private string DeviceName
        {
            get
            {
                if (DeviceData == null)
                    return "";
                else
                    return DeviceDatabase.Instance.DeviceName(DeviceData.ID);
            }
        }
    }
}
