/*
 * Builds the port subclass for a connection type and address. For IP it first tries to parse the
 * address as IPv4 and falls back to a plain IP port on any exception. Serial addresses become
 * serial ports, and other types throw NotImplementedException.
 */
using System;

namespace BranoRa
{
    public class DevicePortFactory
    {
        private DevicePortFactory()
        {
        }
        public static DevicePort GetDevicePort(DevicePort.ConnectionType connection, string address)
        {
            switch (connection)
            {
                case DevicePort.ConnectionType.IP:
                    try { return new DeviceIPv4Port(address); }
                    catch {}
                    return new DeviceIPPort(address);
                case DevicePort.ConnectionType.Serial:
                    return new DeviceSerialPort(address);
                default:
                    throw new NotImplementedException();
            }
        }        
    }
}
