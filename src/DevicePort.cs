/*
 * Stores a device's address as a configuration element, keeping the connection type and address
 * text in the element's property bag, and compares ports by value so that equal ports match with
 * Equals, == and hashing.
 */
using System;
using System.Configuration;

namespace BranoRa
{
    /// <summary>
    /// The address of a device: a connection type and its address text. Stored as a config element
    /// in DeviceData; two ports are equal when both the connection and the address are equal.
    /// </summary>
    public class DevicePort : ConfigurationElement
    {
        public enum ConnectionType { IP, Serial }

        [ConfigurationProperty("Connection", IsRequired = true)]
        public ConnectionType Connection
        {
            get { return (ConnectionType)this["Connection"]; }
            private set { this["Connection"] = value; }
        }

        [ConfigurationProperty("Address", IsRequired = true)]
        public string Address
        {
            get { return (string)this["Address"]; }
            private set { this["Address"] = value; }
        }

        public DevicePort()
        {
        }

        public DevicePort(ConnectionType connection, string address)
        {
            // The setters are private, so from outside this class both values are set only through
            // this constructor.
            Connection = connection;
            Address = address;
        }

        public override bool Equals(object compareTo)
        {
            DevicePort other = compareTo as DevicePort;
            return !ReferenceEquals(other, null) && Connection == other.Connection && Address == other.Address;
        }

        public override int GetHashCode()
        {
            // A null address adds 0 to the hash, in line with Equals, where two null addresses
            // compare equal.
            return Connection.GetHashCode() ^ (Address == null ? 0 : Address.GetHashCode());
        }

        public static bool operator ==(DevicePort a, DevicePort b)
        {
            // Null is checked first, so null == null is true and a null left side never calls
            // Equals.
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(DevicePort a, DevicePort b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            // The connection type is left out, so an IP port and a serial port with the same
            // address text print alike.
            return Address;
        }
    }
}
