using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BranoRa
{
    /// <summary>
    /// Runs one device request at a time over the shared Stream. Each public call wraps a request
    /// object and runs it through ExecuteDownload or ExecuteUpdate, holding lock(this) for the
    /// whole call. AbortDownload reaches the running request through current_download_data instead.
    /// </summary>
    public class DeviceComVersion2n : DeviceCom
    {
        // Used to synchronize current_download between UI and exe
        private Mutex current_download_mutex = new Mutex(false);

        // This is initialized in each download to allow that
        // download to be aborted.
        private DeviceComVersion2nData current_download_data = null;

        /// <summary>
        /// This one cache is passed to every Download and Update call on this instance, keyed by
        /// Type. Entries expire after the configured InfoCacheTimeout.
        /// </summary>
        private Cache<Type, DeviceDownloadInfo> _cache =
            new Cache<Type, DeviceDownloadInfo>(Properties.Settings.Default.InfoCacheTimeout);

        /// <summary>
        /// Runs data.Download for up to retries + 1 attempts. Each attempt opens the stream and
        /// closes it again. A failed attempt is logged and followed by a 250 ms pause, and only the
        /// last failure reaches the caller. For example, Retries = 2 allows three attempts with two
        /// pauses between them.
        /// </summary>
        private DeviceDownloadInfo ExecuteDownload(DeviceComVersion2nData data)
        {
            DeviceDownloadInfo to_return = null;
            // Stays empty if the port address cannot be read. It is only used in log text.
            string address = "";

            // A negative value, such as the -1 default of DownloadDeviceInfo, means the configured
            // DeviceIPDownloadRetries is used.
            int retries = data.Retries;
            if (retries < 0)
                retries = Properties.Settings.Default.DeviceIPDownloadRetries;

            // The bound is inclusive, so retries counts extra attempts. Zero still makes one
            // attempt.
            for (int retry_number = 0; retry_number <= retries; retry_number++)
            {            
                try
                {
                    // While an exception may occur we need to
                    //  insure that some other thread doesnt set
                    //  current_download=null while we are waiting
                    current_download_mutex.WaitOne();

                    // Published under the mutex so AbortDownload can reach this request. The same
                    // object is used again on every retry, so an Abort flag set on it stays set
                    // for later attempts.
                    current_download_data = data;
                    current_download_mutex.ReleaseMutex();

                    // The try/finally must come after the release, or the mutex
                    //  will be locked forver when you abort.
                    try
                    {
                        BranoRaStream dev_stream = Stream;

                        // Try to find IP address of device
                        try
                        {
                            // A failure here is ignored and the download still goes ahead. Log
                            // lines then show an empty address.
                            address = dev_stream.DevicePort.Address;
                        }
                        catch
                        {
                            // do nothing
                        }

                        // Try to open connection, error if we cannot
                        try
                        {
                            dev_stream.Open();
                        }
                        catch (Exception ex)
                        {
                            Debug.log("Stream open exception occurred " + address + ": " + ex.Message
                                + Environment.NewLine + ex.StackTrace);
                            try
                            {
                                dev_stream.Close();
                            }
                            catch
                            {
                                // do nothing
                            }
                            // Rethrown after closing so the outer handlers apply the pause and the
                            // retry count.
                            throw;
                        }

                        // We have an open connection to the device
                        try
                        {
                            // Talk to the device to gather data
                            to_return = current_download_data.Download(dev_stream, _cache);

                            // Let the world know that we have now received 
                            //  a DeviceComInfo object
                            if (to_return != null)
                                InvokeDownloadComplete(to_return, null);

                            // Exit the retry loop on success
                            break;
                        }
                        catch (Exception ex)
                        {
                            // report the error at the debug level (in case the user wants to know what
                            // went wrong), and then rethrow it to the caller.
                            string msg = ex.Message + Environment.NewLine + ex.StackTrace;
                            // Each failed attempt is logged here. The rethrow lets the retry loop
                            // below decide whether to try again.
                            Debug.log(address + ": " + msg);
                            throw;
                        }
                        finally
                        {
                            // Close the connection after we are done.  Note that
                            // this try/finally must come before the "catch" clauses,
                            // or we will never be sure that our connection is closed.
                            try
                            {
                                dev_stream.Close();
                            }
                            catch
                            {
                                // do nothing
                            }
                        }
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        // Caught ahead of the general handler so that an abort skips the 250 ms
                        // pause.
                        throw; //propagate back up to call stack
                    }
                    catch (Exception)
                    {
                        // If an error is thrown, give the device a moment to "cool down"
                        // before kicking off a retry.
                        System.Threading.Thread.Sleep(250);

                        // Only failures pause. A successful attempt leaves the loop through the
                        // break and never sleeps.
                        throw;
                    }
                    finally
                    {
                        // Make sure we lock the mutex before we set current_download_data to null.
                        current_download_mutex.WaitOne();

                        // Make sure that current_download_data reflects that we are not attempting
                        // any downloads at the moment.
                        current_download_data = null;

                        // Release the mutex lock
                        current_download_mutex.ReleaseMutex();
                    }
                }
                catch (global::System.Threading.ThreadAbortException)
                {
                    throw; //propagate back up to call stack
                }
                catch (Exception ex)
                {
                    // Earlier failures are swallowed here and the loop moves on to the next
                    // attempt.
                    if (retry_number == retries)
                    {
                        Debug.log(address + ": Giving up!");
                        // to_return is non-null here only if some attempt got a result from
                        // Download and a later step then threw. Listeners get that result paired
                        // with the final error.
                        if (to_return != null)
                            InvokeDownloadComplete(to_return, ex);
                        throw;
                    }
                    Debug.log(address + ": Retrying");
                }
            }
            // Reached only after a successful attempt. The value is null when Download returned
            // null, and then no completion event was raised.
            return to_return;
        }

        /// <summary>
        /// Same attempt, pause and abort scheme as ExecuteDownload, but it calls Update with the
        /// port and name. After the last failure it raises no completion event carrying the error.
        /// </summary>
        private DeviceDownloadInfo ExecuteUpdate(DeviceComVersion2nSensorInfo data, char port, string name)
        {
            DeviceDownloadInfo to_return = null;
            string address = "";

            int retries = data.Retries;
            if (retries < 0)
                retries = Properties.Settings.Default.DeviceIPDownloadRetries;

            for (int retry_number = 0; retry_number <= retries; retry_number++)
            {
                try
                {
                    // While an exception may occur we need to
                    //  insure that some other thread doesnt set
                    //  current_download=null while we are waiting
                    current_download_mutex.WaitOne();

                    // Shares current_download_data with downloads, so AbortDownload also reaches
                    // an update in progress.
                    current_download_data = data;
                    current_download_mutex.ReleaseMutex();

                    // The try/finally must come after the release, or the mutex
                    //  will be locked forver when you abort.
                    try
                    {
                        BranoRaStream dev_stream = Stream;

                        // Try to find IP address of device
                        try
                        {
                            address = dev_stream.DevicePort.Address;
                        }
                        catch
                        {
                            // do nothing
                        }

                        // Try to open connection, error if we cannot
                        try
                        {
                            dev_stream.Open();
                        }
                        catch (Exception ex)
                        {
                            Debug.log("Stream open exception occurred " + address + ": " + ex.Message
                                + Environment.NewLine + ex.StackTrace);
                            try
                            {
                                dev_stream.Close();
                            }
                            catch
                            {
                                // do nothing
                            }
                            throw;
                        }

                        // We have an open connection to the device
                        try
                        {
                            // Talk to the device to gather data
                            to_return = data.Update(dev_stream, _cache, port, name);

                            // Let the world know that we have now received 
                            //  a DeviceComInfo object
                            if (to_return != null)
                                InvokeDownloadComplete(to_return, null);

                            // Exit the retry loop on success
                            break;
                        }
                        catch (Exception ex)
                        {
                            // report the error at the debug level (in case the user wants to know what
                            // went wrong), and then rethrow it to the caller.
                            string msg = ex.Message + Environment.NewLine + ex.StackTrace;
                            Debug.log(address + ": " + msg);
                            throw;
                        }
                        finally
                        {
                            // Close the connection after we are done.  Note that
                            // this try/finally must come before the "catch" clauses,
                            // or we will never be sure that our connection is closed.
                            try
                            {
                                dev_stream.Close();
                            }
                            catch
                            {
                                // do nothing
                            }
                        }
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        throw; //propagate back up to call stack
                    }
                    catch (Exception)
                    {
                        // If an error is thrown, give the device a moment to "cool down"
                        // before kicking off a retry.
                        System.Threading.Thread.Sleep(250);

                        throw;
                    }
                    finally
                    {
                        // Make sure we lock the mutex before we set current_download_data to null.
                        current_download_mutex.WaitOne();

                        // Make sure that current_download_data reflects that we are not attempting
                        // any downloads at the moment.
                        current_download_data = null;

                        // Release the mutex lock
                        current_download_mutex.ReleaseMutex();
                    }
                }
                catch (global::System.Threading.ThreadAbortException)
                {
                    throw; //propagate back up to call stack
                }
                catch (Exception)
                {
                    if (retry_number == retries)
                    {
                        Debug.log(address + ": Giving up!");
                        // Only the final failure reaches the caller. Earlier ones are only logged.
                        throw;
                    }
                    Debug.log(address + ": Retrying");
                }
            }
            return to_return;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="stream"></param>
        public DeviceComVersion2n(BranoRaStream stream) : base(stream)
        {
        }

        /// <summary>
        /// lock(this) serializes this call with every download method on the same instance, since
        /// they all share Stream and current_download_data.
        /// </summary>
        public override DeviceInfo UpdateSensorInfo(char port, string name)
        {
            lock (this)
            {
                return (DeviceInfo)ExecuteUpdate(new DeviceComVersion2nSensorInfo(this), port, name);
            }
        }

        /// <summary>
        /// -1 selects the configured retry count inside ExecuteDownload.
        /// </summary>
        public override DeviceInfo DownloadDeviceInfo(int retries = -1)
        {
            lock (this)
            {
                return (DeviceInfo)ExecuteDownload(new DeviceComVersion2nDeviceInfo(this, retries));
            }
        }

        public override DeviceSensorInfoList DownloadSensorInfo()
        {
            lock (this)
            {
                return (DeviceSensorInfoList)ExecuteDownload(new DeviceComVersion2nSensorInfo(this));
            }
        }

        public override DeviceAlarmInfo DownloadAlarmInfo()
        {
            lock (this)
            {
                return (DeviceAlarmInfo)ExecuteDownload(new DeviceComVersion2nAlarmInfo(this));
            }
        }

        public override DeviceCurrent DownloadCurrent()
        {
            lock (this)
            {
                return (DeviceCurrent)ExecuteDownload(new DeviceComVersion2nCurrent(this));
            }
        }

        public override DeviceDebugInfo DownloadDebugInfo()
        {
            lock (this)
            {
                return (DeviceDebugInfo)ExecuteDownload(new DeviceComVersion2nDebugInfo(this));
            }
        }

        public override DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback,
            int port, DateTime Start, int num_samples, DeviceInfo device_info,
            DeviceSensorInfoList sensor_info)
        {
            lock (this)
            {
                // A zero-sample request returns an empty result without opening the stream or
                // raising any event.
                if (num_samples == 0)
                {
                    return new DeviceSensorData(port, Start, num_samples);
                }
                else
                {
                    DeviceComVersion2nSensorData dcvsd = 
                        new DeviceComVersion2nSensorData(this, block_callback, port, Start, num_samples);
                    dcvsd.DeviceInfo = device_info;
                    dcvsd.SensorInfo = sensor_info;
                    // Block progress from this request is re-raised to this object's listeners
                    // through sd_BlockComplete.
                    dcvsd.BlockComplete += new DeviceComVersion2nSensorData.BlockCompleteEventHandler(sd_BlockComplete);
                    return (DeviceSensorData)ExecuteDownload(dcvsd);
                }
            }
        }

        public override DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback,
            int port, DateTime Start, int num_samples)
        {
            return DownloadData(block_callback, port, Start, num_samples, null, null);
        }

        private void sd_BlockComplete(DeviceComVersion2nSensorData sender, 
            DeviceSensorData block_data, Exception e)
        {
            // Pass on the signal to others listening to notifications from this class
            InvokeDownloadBlockComplete(block_data, e);
        }

        /// <summary>
        /// Takes no lock(this), because the download it targets holds that lock for its whole run.
        /// It only sets the Abort flag on the request that is running now. If nothing is running,
        /// nothing happens. Between attempts the field is null, so an abort in that moment sets no
        /// flag.
        /// </summary>
        public override void AbortDownload()
        {
            // we thrown exceptions in the callers if we cannot
            // stop the downloads - so that the stream will be available
            try
            {
                current_download_mutex.WaitOne();
                if (current_download_data != null)
                {
                    current_download_data.Abort = true;
                }
                current_download_mutex.ReleaseMutex();
            }
            catch (Exception e)
            {
                Debug.log(
                    "Caught exception while aborting download in DeviceComVersion2n:"
                    + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
            }

        }

        /// <summary>
        /// Goes through the download retry path. Any result is discarded.
        /// </summary>
        public override void RebootToBootloader()
        {
            lock (this)
            {
                ExecuteDownload(new DeviceComVersion2nRebootToBootloader(this));
                return;
            }
        }
    }
}
