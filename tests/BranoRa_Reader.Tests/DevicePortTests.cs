/*
 * Checks that device ports compare equal by connection type and address, whether they come from
 * the factory or a concrete class, and that the == and != operators handle null. It also checks
 * that the port and device configuration collections remove an element by its number given as
 * text.
 */
using System.Collections.Generic;
using Xunit;

namespace BranoRa.Tests
{
    public class DevicePortTests
    {
        [Fact]
        public void PortsAreEqualByConnectionAndAddress()
        {
            DevicePort a = DevicePortFactory.GetDevicePort(DevicePort.ConnectionType.IP, "127.0.0.1");
            DevicePort b = new DeviceIPv4Port("127.0.0.1");
            Assert.True(a == b);
            Assert.False(a != b);
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.False(a == new DeviceIPv4Port("127.0.0.2"));
            // The address text is the same but the connection types differ, so the two ports must
            // not be equal.
            Assert.False(new DevicePort(DevicePort.ConnectionType.IP, "COM3") == new DeviceSerialPort("COM3"));
            Assert.False(a == null);
            Assert.True((DevicePort)null == null);

            // The stream factory keys its streams by port.
            Dictionary<DevicePort, int> streams = new Dictionary<DevicePort, int>();
            // Equal hash codes let a port built elsewhere find this entry, which the dictionary
            // lookup checks.
            streams[a] = 1;
            Assert.True(streams.ContainsKey(b));
        }

        [Fact]
        public void StoredElementsAreRemovedByTheirNumberGivenAsText()
        {
            PortCollection ports = new PortCollection();
            ports.Add(new PortConfigurationElement(2));
            ports.Remove("2");
            Assert.Equal(0, ports.Count);

            DeviceDataElementCollection devices = new DeviceDataElementCollection();
            devices.Add(new DeviceData { ID = 5 });
            devices.Remove("5");
            Assert.Equal(0, devices.Count);
        }
    }
}
