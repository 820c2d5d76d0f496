/*
 * Wraps a DeviceLink together with an abort flag and a state, and forwards every download or
 * reboot request to the link, passing itself as the first argument. The handle holds no lock and
 * changes neither field on its own: Abort and CurrentState are set from outside, and DeviceData is
 * read through the link each time.
 */
using System;

namespace BranoRa
{
    public class DeviceLinkHandle
    {
        /// <summary>
        /// Nothing in this class moves a handle between these states; a new handle starts INACTIVE.
        /// </summary>
        public enum State
        {
            INACTIVE,
            WAITING,
            ACTIVE
        };

        DeviceLink _device_link;
        bool _abort;
        State _state;

        public DeviceLinkHandle(DeviceLink device_link)
        {
            _device_link = device_link;
            _abort = false;
            _state = State.INACTIVE;
        }

        public DeviceLink DeviceLink
        {
            get
            {
                return _device_link;
            }
        }

        public bool Abort
        {
            get
            {
                return _abort;
            }
            set
            {
                _abort = value;
            }
        }

        public State CurrentState
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
            }
        }

        public DeviceData DeviceData
        {
            get
            {
                return DeviceLink.DeviceData;
            }
        }

        /// <summary>
        /// return_immediate is passed straight through, so any waiting is decided by DeviceLink.
        /// </summary>
        public void AbortDownload(bool return_immediate)
        {
            DeviceLink.AbortDownload(this, return_immediate);
        }
        public DeviceInfo DownloadDeviceInfo()
        {
            return DeviceLink.DownloadDeviceInfo(this);
        }
        public DeviceSensorInfoList DownloadSensorInfo()
        {
            return DeviceLink.DownloadSensorInfo(this);
        }
        public DeviceDebugInfo DownloadDebugInfo()
        {
            return DeviceLink.DownloadDebugInfo(this);
        }
        public DeviceAlarmInfo DownloadAlarmInfo()
        {
            return DeviceLink.DownloadAlarmInfo(this);
        }
        public DeviceCurrent DownloadCurrent()
        {
            return DeviceLink.DownloadCurrent(this);
        }
        /// <summary>
        /// All arguments, including block_callback, are handed to the link unchanged.
        /// </summary>
        public DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback, int port, DateTime start,
            int num_samples, DeviceInfo device_info, DeviceSensorInfoList sensor_info)
        {
            return DeviceLink.DownloadData(this, block_callback, port, start, num_samples, device_info, sensor_info);
        }
        public void RebootToBootloader()
        {
            DeviceLink.RebootToBootloader(this);
        }
    }
}
