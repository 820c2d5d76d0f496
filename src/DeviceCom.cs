using System;
using System.IO;

namespace BranoRa
{
    /// <summary>
    /// Called for each block of samples as a download goes; the exception is null for a good block.
    /// </summary>
    public delegate void DeviceDownloadCallbackDelegate(DeviceCom device, DeviceSensorData block, Exception e);

    /// <summary>
    /// Base for device transports. Subclasses do the protocol work and report results through the
    /// two completion events.
    /// </summary>
    public abstract class DeviceCom
    {
        private BranoRaStream stream;
        private DeviceInfo info;

        public abstract DeviceInfo UpdateSensorInfo(Char port, String name);
        public abstract DeviceInfo DownloadDeviceInfo(Int32 retries = -1);
        public abstract DeviceSensorInfoList DownloadSensorInfo();

        public abstract DeviceAlarmInfo DownloadAlarmInfo();
        public abstract DeviceCurrent DownloadCurrent();
        public abstract DeviceDebugInfo DownloadDebugInfo();
        
        public abstract DeviceSensorData DownloadData(
            DeviceDownloadCallbackDelegate block_callback,
            Int32 port, DateTime Start, Int32 num_samples, DeviceInfo device_info, DeviceSensorInfoList sensor_info);
        
        public abstract DeviceSensorData DownloadData(
            DeviceDownloadCallbackDelegate block_callback,
            Int32 port, DateTime Start, Int32 num_samples);


        public abstract void AbortDownload();
        public abstract void RebootToBootloader();

        // This is a method call which will be invoked at the end of a processor
        // level download  (DownloadDevice / DownloadSensorInfo / ... )
        // you'll get download complete with the sender and an instance of the message
        public delegate void DownloadCompleteDelegate(DeviceCom sender, DeviceDownloadInfo info, Exception e);
        /// <summary>
        /// Subscribers receive the result object or the exception of a finished operation; either
        /// argument may be null.
        /// </summary>
        public event DownloadCompleteDelegate DownloadComplete = null;

        // this is the method callback for specific message types. 
        // If you do DownloadDeviceInfoMessage, you'll get 
        // DownloadBlockComplete with an DownloadDeviceInfoMessage instance
        public event DownloadCompleteDelegate DownloadBlockComplete = null;

        // You can subscribe to get stream changed ('connected/disconnected')
        // calls, so you can disable the buttons instantly on a connection
        // failure. (You'll still get exceptions calling Download*, but this 
        // is a way to get instant notification without having a background
        // thread)
        public delegate void StreamChangedDelegate(DeviceCom sender);
        public event StreamChangedDelegate StreamChanged = null;

        public DeviceCom(BranoRaStream stream)
        {
            StreamChanged = null;
            DownloadComplete = null;
            DownloadBlockComplete = null;

            // Assigned through the property, so subscribers would be told of the change; none can
            // exist yet because the events were just cleared.
            this.Stream = stream;
            this.DeviceInfo = new DeviceInfo();
        }

        public DeviceCom()
        {
            StreamChanged = null;
            DownloadComplete = null;
            DownloadBlockComplete = null;

            this.Stream = null;
            this.DeviceInfo = new DeviceInfo();
        }

        public BranoRaStream Stream
        {
            get { return stream; }

            // StreamChanged fires on every assignment, even when the same stream or null is set,
            // and it runs synchronously on the caller's thread.
            set {
                stream = value;

                if (StreamChanged != null)
                    StreamChanged(this);
            }
        }

        public DeviceInfo DeviceInfo { 
            get { return info; }
            set { info = value; }
        }

        /// <summary>
        /// Copying the delegate to a local before the null test would avoid a race if handlers are
        /// removed from another thread; as written the check and call read the field twice.
        /// </summary>
        protected void InvokeDownloadComplete(DeviceDownloadInfo info, Exception e)
        {
            if(DownloadComplete != null)
                DownloadComplete(this, info, e);
        }

        protected void InvokeDownloadBlockComplete(DeviceDownloadInfo info, Exception e)
        {
            if (DownloadBlockComplete != null)
                DownloadBlockComplete(this, info, e);
        }
    } // end DeviceCom class
} // end namespace
