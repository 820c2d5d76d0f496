/*
 * Identifies what is attached to a stream by probing it with the protocol handler matching the
 * stream's exact type, and returns that handler with the downloaded device info stored on it. A
 * com port stream is probed with DeviceComVersion2 and an IP port stream with DeviceComVersion2n.
 * Any other stream type, a failed download or an Unknown device type ends in an exception naming
 * the port address.
 */
using System;

namespace BranoRa
{
    public class DeviceComFactory
    {
        private static volatile DeviceComFactory instance = null;
        private static object syncRoot = new Object();

        private DeviceComFactory() { }

        /// <summary>
        /// Lazily created singleton using double-checked locking; volatile makes the published
        /// instance visible to other threads. GetDeviceCom is static and does not need it.
        /// </summary>
        public static DeviceComFactory Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new DeviceComFactory();
                    }
                }

                return instance;
            }
        }

        public static DeviceCom GetDeviceCom(BranoRaStream stream)
        {

            DeviceInfo di = null;
            DeviceCom device_com = null;

            // GetType equality, not is, so a subclass of either stream type matches neither
            // branch.
            if ( (di == null) && (stream.GetType() == typeof(BranoRaComPortStream)))
            {                
                DeviceComVersion2 d = new DeviceComVersion2(stream);
                try
                {
                    di = d.DownloadDeviceInfo(-1);
                    if (di.DeviceType == DeviceType.Unknown)
                        di = null;
                }
                catch (Exception)
                {
                    // Probe failures are swallowed here so that every way of failing ends in the
                    // single exception below.
                    di = null;
                }

                if (di != null)
                {
                    device_com = d;
                    device_com.DeviceInfo = di;
                }
            }
            if( (di == null) && (stream.GetType() == typeof(BranoRaIPPortStream)))
            {
                DeviceComVersion2n d = new DeviceComVersion2n(stream);
                try
                {
                    di = d.DownloadDeviceInfo(0);
                    if (di.DeviceType == DeviceType.Unknown)
                        di = null;
                }
                catch (Exception)
                {
                    di = null;
                }

                if( di != null)
                {
                    device_com = d;
                    device_com.DeviceInfo = di;
                }
            }
            if (di == null)
                throw new Exception("Unable to identify device at " + stream.DevicePort.Address);
            return device_com;
        }
    }
}
