/*
 * IPv6 port type whose constructor always throws NotImplementedException, so construction never
 * yields an instance.
 */
using System;

namespace BranoRa
{
    class DeviceIPv6Port : DevicePort
    {
        string _address;

        public DeviceIPv6Port(string address)
            : base(ConnectionType.IP, address)
        {
            throw new NotImplementedException("IPv6 not yet supported.");
        }
    }
}
