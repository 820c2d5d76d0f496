/*
 * Runs each version-2 device operation by creating a DeviceComVersion2Data-derived object and
 * passing it to ExecuteDownload or ExecuteUpdate. Those methods publish the object as the current
 * operation, open the shared stream, run the operation, close the stream and clear the current
 * operation again. The public entry points lock on this instance, so only one operation runs at a
 * time per device object. AbortDownload uses a separate mutex instead, so another thread can flag
 * the running operation without waiting for that lock. Non-null results are reported through
 * InvokeDownloadComplete, and sensor-data block failures are forwarded to the base class's block
 * event.
 */
using System;
using System.IO.Ports;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;

namespace BranoRa
{
    public class DeviceComVersion2 : DeviceCom
    {
        /// <summary>
        /// Guards only current_download_data; it is held just long enough to publish, clear or flag
        /// the running operation, and never across the download itself.
        /// </summary>
        private System.Threading.Mutex current_download_mutex;
        /// <summary>
        /// The operation in progress, or null when idle; AbortDownload sets Abort on it.
        /// </summary>
        private DeviceComVersion2Data current_download_data;
        /// <summary>
        /// Shared by every operation on this device and passed into each Download and Update call;
        /// its timeout comes from the InfoCacheTimeout setting.
        /// </summary>
        private Cache<Type, DeviceDownloadInfo> _cache;

        /* Private methods. */

        private DeviceDownloadInfo ExecuteDownload(DeviceComVersion2Data data)
        {
            // Returns whatever data.Download produced, or null. Failures are logged, delayed 250
            // ms and rethrown. device_info stays null unless Download returned, so the error
            // notification in the outer catch fires only when something after that assignment
            // threw.
            DeviceDownloadInfo device_info = null;

            try
            {
                /* Secure the download data for either abort purposes. */
                current_download_mutex.WaitOne();
                // Published before the stream is opened, so AbortDownload can reach this operation
                // for the whole time it runs.
                current_download_data = data;
                current_download_mutex.ReleaseMutex();

                try
                {
                    /* Open the stream if we need to and execute the download. */

                    BranoRaStream stream = Stream;
                    // The address is read only for log messages; if reading it fails it stays
                    // empty and the download goes on.
                    string address = "";
                    try
                    {
                        address = stream.DevicePort.Address;
                    }
                    catch { }

                    try
                    {
                        // If opening fails, the stream is closed to drop any partial state and the
                        // error is rethrown, so the download is skipped.
                        stream.Open();
                    }
                    catch (Exception e)
                    {
                        Debug.log("Stream open exception occurred " + address + ": " + e.Message + Environment.NewLine + e.StackTrace);
                        try
                        {
                            stream.Close();
                        }
                        catch { }
                        throw;
                    }

                    try
                    {
                        // Reads the operation through the field. Only this method's finally and
                        // ExecuteUpdate assign it, and every caller holds lock(this), so it cannot
                        // be cleared while this runs.
                        device_info = current_download_data.Download(stream, _cache);

                        /* Notify that we are complete if the info is not null. */
                        if (device_info != null)
                            InvokeDownloadComplete(device_info, null);
                    }
                    catch (Exception e)
                    {
                        string m = e.Message + Environment.NewLine + e.StackTrace;
                        Debug.log(address + ": " + m);
                        throw;
                    }
                    finally
                    {
                        try
                        {
                            // The stream is closed after every attempt, whether it succeeded or
                            // not, so each operation opens its own session.
                            stream.Close();
                        }
                        catch { }
                    }
                }
                catch (System.Threading.ThreadAbortException) { throw; }
                catch (Exception)
                {
                    // Waits 250 ms before rethrowing, so a caller that retries at once does not
                    // reach the device immediately. ThreadAbortException is caught by the clause
                    // above and passes straight through with no delay.
                    System.Threading.Thread.Sleep(250);
                    throw;
                }
                finally
                {
                    // Cleared under the mutex once the operation ends either way, so a later
                    // AbortDownload has no effect.
                    current_download_mutex.WaitOne();
                    current_download_data = null;
                    current_download_mutex.ReleaseMutex();
                }
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception e)
            {
                // Every failure is written to the console and to the debug log before it is
                // rethrown.
                string error = e.Message + Environment.NewLine + e.StackTrace;
                Console.Write(error);
                Debug.log(error);

                // A result that was already produced is still reported, this time paired with the
                // exception.
                if (device_info != null)
                    InvokeDownloadComplete(device_info, e);

                throw;
            }

            return device_info;
        }

        private DeviceDownloadInfo ExecuteUpdate(DeviceComVersion2SensorInfo data, char port, String name)
        {
            // Same sequence as ExecuteDownload, but it runs data.Update with the port and name. On
            // failure it only logs and rethrows; there is no completion notice carrying the error.
            DeviceDownloadInfo device_info = null;

            try
            {
                /* Secure the download data for either abort purposes. */
                current_download_mutex.WaitOne();
                current_download_data = data;
                current_download_mutex.ReleaseMutex();

                try
                {
                    /* Open the stream if we need to and execute the download. */

                    BranoRaStream stream = Stream;
                    string address = "";
                    try
                    {
                        address = stream.DevicePort.Address;
                    }
                    catch { }

                    try
                    {
                        stream.Open();
                    }
                    catch (Exception e)
                    {
                        Debug.log("Stream open exception occurred " + address + ": " + e.Message + Environment.NewLine + e.StackTrace);
                        try
                        {
                            stream.Close();
                        }
                        catch { }
                        throw;
                    }

                    try
                    {
                        // The result is reported through the same completion event that a download
                        // uses.
                        device_info = data.Update(stream, _cache, port, name);

                        /* Notify that we are complete if the info is not null. */
                        if (device_info != null)
                            InvokeDownloadComplete(device_info, null);
                    }
                    catch (Exception e)
                    {
                        string m = e.Message + Environment.NewLine + e.StackTrace;
                        Debug.log(address + ": " + m);
                        throw;
                    }
                    finally
                    {
                        try
                        {
                            stream.Close();
                        }
                        catch { }
                    }
                }
                catch (System.Threading.ThreadAbortException) { throw; }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(250);
                    throw;
                }
                finally
                {
                    current_download_mutex.WaitOne();
                    current_download_data = null;
                    current_download_mutex.ReleaseMutex();
                }
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception e)
            {
                string error = e.Message + Environment.NewLine + e.StackTrace;
                Console.Write(error);
                Debug.log(error);
                throw;
            }

            return device_info;
        }

        /* Public members. */
        public DeviceComVersion2(BranoRaStream stream)
            : base(stream)
        {
            // Created unowned, so the first WaitOne from any thread succeeds at once.
            current_download_mutex = new System.Threading.Mutex(false);
            current_download_data = null;
            _cache = new Cache<Type, DeviceDownloadInfo>(BranoRa.Properties.Settings.Default.InfoCacheTimeout);
        }

        public override DeviceInfo UpdateSensorInfo(char port, String name)
        {
            // Uses the sensor-info operation's Update path. The cast throws InvalidCastException
            // if Update returns an object that is not a DeviceInfo.
            lock (this)
            {
                DeviceComVersion2SensorInfo di = new DeviceComVersion2SensorInfo(this);
                return (DeviceInfo)ExecuteUpdate(di, port, name);
            }
        }

        public override DeviceInfo DownloadDeviceInfo(int retries = -1)
        {
            // Every entry point locks this instance, so concurrent callers queue up and each
            // operation gets a fresh data object.
            lock (this)
            {
                DeviceComVersion2DeviceInfo di = new DeviceComVersion2DeviceInfo(this);
                return (DeviceInfo)ExecuteDownload(di);
            }
        }

        public override DeviceSensorInfoList DownloadSensorInfo()
        {
            lock (this)
            {
                DeviceComVersion2SensorInfo di = new DeviceComVersion2SensorInfo(this);
                return (DeviceSensorInfoList)ExecuteDownload(di);
            }
        }

        public override DeviceAlarmInfo DownloadAlarmInfo()
        {
            lock (this)
            {
                DeviceComVersion2AlarmInfo di = new DeviceComVersion2AlarmInfo(this);
                return (DeviceAlarmInfo)ExecuteDownload(di);
            }
        }

        public override DeviceCurrent DownloadCurrent()
        {
            lock (this)
            {
                DeviceComVersion2Current di = new DeviceComVersion2Current(this);
                return (DeviceCurrent)ExecuteDownload(di);
            }
        }

        public override DeviceDebugInfo DownloadDebugInfo()
        {
            lock (this)
            {
                DeviceComVersion2DebugInfo di = new DeviceComVersion2DebugInfo(this);
                return (DeviceDebugInfo)ExecuteDownload(di);
            }
        }

        public override DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback, int port, DateTime Start, int num_samples, DeviceInfo device_info, DeviceSensorInfoList sensor_info)
        {
            lock (this)
            {
                // Zero samples returns an empty result without opening the stream or raising any
                // event.
                if (num_samples == 0)
                    return new DeviceSensorData(port, Start, num_samples);
                // If device_info or sensor_info is null, the sensor-data operation downloads it
                // first on the same open stream.
                DeviceComVersion2SensorData di = new DeviceComVersion2SensorData(this, block_callback, port, Start, num_samples);
                di.DeviceInfo = device_info;
                di.SensorInfo = sensor_info;
                // Block failures raised by this operation reach the base class's block event
                // through sd_BlockComplete.
                di.BlockComplete += new DeviceComVersion2SensorData.BlockCompleteEventHandler(sd_BlockComplete);
                return (DeviceSensorData)ExecuteDownload(di);
            }
        }

        public override DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback, int port, DateTime Start, int num_samples)
        {
            // Overload with no cached info, so both infos are fetched from the device before the
            // samples.
            return DownloadData(block_callback, port, Start, num_samples, null, null);
        }

        /// <summary>
        /// Forwards the block and its error. In the sensor-data operation, BlockComplete is raised
        /// only on a final checksum mismatch.
        /// </summary>
        void sd_BlockComplete(DeviceComVersion2SensorData sender, DeviceSensorData block_data, Exception e)
        {
            /* Bubble the completed action. */
            InvokeDownloadBlockComplete(block_data, e);
        }

        public override void AbortDownload()
        {
            // Does not take lock(this), so it can run while a download holds that lock. It only
            // sets a flag, which the sensor-data operation checks before each block and around
            // each wait for bytes.
            try
            {
                current_download_mutex.WaitOne();
                // Null means nothing is running, and the call does nothing.
                if (current_download_data != null)
                {
                    /* Set the abort flag. */
                    current_download_data.Abort = true;
                }
                current_download_mutex.ReleaseMutex();
            }
            catch (Exception e)
            {
                // Any error here is logged rather than thrown to the caller.
                Debug.log("Caught exception while aborting download in DeviceComVersion2:" + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
            }
        }

        public override void RebootToBootloader()
        {
            lock (this)
            {
                DeviceComVersion2RebootToBootloader di = new DeviceComVersion2RebootToBootloader(this);
                // The returned object is not used; only failures reach the caller.
                ExecuteDownload(di);
            }
        }
    }
}
