/*
 * Defines an IP scan range by its start address only, with the end address always empty.
 * Enumeration yields the ports a parsed IPv4 address expands to, or one DNS port when the text is
 * not IPv4, and membership tests use the same parse.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Sockets;

namespace BranoRa
{
    public class DeviceIPPortRange : DevicePortRange
    {
        public DeviceIPPortRange(string address)
            : base(DevicePort.ConnectionType.IP, address, "") { }

        public DeviceIPPortRange(DeviceIPPort address) 
            : base(DevicePort.ConnectionType.IP, address.Address, "") { }

        /// <summary>
        /// Tests for IPv4 by trying the DeviceIPv4Port constructor; any exception it throws means
        /// no.
        /// </summary>
        private bool is_ipv4(string address, out DeviceIPv4Port port)
        {
            try
            {
                port = new DeviceIPv4Port(address);
                return true;
            }
            catch
            {
                port = null;
                return false;
            }
        }

        public override IEnumerator GetEnumerator()
        {
            // Spaces are trimmed for enumeration only; ContainsAddress compares the untrimmed
            // text.
            string address = StartAddress.Trim();
            DeviceIPv4Port ipv4_port;
            if (is_ipv4(address, out ipv4_port))
            {
                foreach (var local_address in ipv4_port)
                    yield return local_address;
            }
            else
            {
                yield return new DeviceDNSPort(address);
            }
        }

        public override bool ContainsAddress(DevicePort device_port)
        {
            if (device_port.Connection != Connection)
                return false;
            // An exact text match counts as contained before any parsing is tried.
            if (device_port.Address == StartAddress)
                return true;
            DeviceIPv4Port range, port;
            if (is_ipv4(StartAddress, out range) && is_ipv4(device_port.Address, out port))
            {
                return (range.contains(port));
            }
            return (device_port.Address.ToString() == StartAddress.ToString());
        }
        public override double SecondsToWait
        {
            get
            {
                return global::BranoRa.Properties.Settings.Default.DeviceIPPortScanThreadWait;
            }
        }

    }
}
