/*
 * An IP device port that passes the IP connection type and address string to DevicePort.
 */
using System.Net.Sockets;

namespace BranoRa
{
    public class DeviceIPPort : DevicePort
    {

        string _address;

        public DeviceIPPort(string address)
            : base(DevicePort.ConnectionType.IP, address)
        {
            _address = address;
        }
    }
}
