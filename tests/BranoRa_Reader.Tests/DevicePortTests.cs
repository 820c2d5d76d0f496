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
            Assert.False(new DevicePort(DevicePort.ConnectionType.IP, "COM3") == new DeviceSerialPort("COM3"));
            Assert.False(a == null);
            Assert.True((DevicePort)null == null);

            // The stream factory keys its streams by port.
            Dictionary<DevicePort, int> streams = new Dictionary<DevicePort, int>();
            streams[a] = 1;
            Assert.True(streams.ContainsKey(b));
        }
    }
}
