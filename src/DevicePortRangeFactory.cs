/*
 * Creates a new range of the subclass matching an existing range's connection type. IP ranges are
 * rebuilt from the start address alone and serial ranges from both addresses; any other type
 * throws NotImplementedException.
 */
using System;

namespace BranoRa
{
    public class DevicePortRangeFactory
    {
        private DevicePortRangeFactory()
        {
        }
        public static DevicePortRange GetDevicePortRange(DevicePortRange device_port_range)
        {
            switch (device_port_range.Connection)
            {
                case DevicePort.ConnectionType.IP:
                    return new DeviceIPPortRange(device_port_range.StartAddress);
                case DevicePort.ConnectionType.Serial:
                    return new DeviceSerialPortRange(device_port_range.StartAddress, device_port_range.EndAddress);
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
