/*
 * Device port identified by a host name string; it contains another port only when their Address
 * strings compare equal, and it enumerates as just itself.
 */
using System;
using System.Collections.Generic;

namespace BranoRa
{
    public class DeviceDNSPort : DevicePort, System.Collections.IEnumerable
    {
        string _address;

        public DeviceDNSPort(string address)
            : base(ConnectionType.IP, address)
        {
            _address = address;
        }

        public bool contains(DeviceDNSPort other_port)
        {
            return other_port.Address.CompareTo(this.Address) == 0;
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            yield return this;
        }
    }
}
