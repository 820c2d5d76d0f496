/*
 * Tests the scanner and the device and range databases against test loggers on loopback addresses.
 * A scanned range links a logger once, and removing the range drops the link. A logger that calls
 * in is linked and removed alone, and a range with no logger gives no link. Device names and
 * ranges persist. ReloadProbe loads the databases in a fresh AppDomain to show they were written
 * out.
 */
using System.Linq;
using LoggerStandIn;
using Xunit;

namespace BranoRa.Tests
{
    /// <summary>
    /// Finding loggers, choosing the ranges to scan and keeping devices (jobs 2, 3 and 4).
    /// </summary>
    public class ScanTests
    {
        /// <summary>
        /// Instantiate loads each database in the fresh domain before it is read. NameOf returns
        /// "(missing)" when no device has the serial, which the removal check relies on.
        /// </summary>
        public class ReloadProbe : System.MarshalByRefObject
        {
            public string NameOf(string serial)
            {
                DeviceDatabase.Instantiate();
                DeviceData data = DeviceDatabase.Instance.Devices.Cast<DeviceData>().FirstOrDefault(d => d.SerialNumber == serial);
                return data == null ? "(missing)" : data.Name;
            }

            public string[] Ranges()
            {
                DevicePortRangesToScanDatabase.Instantiate();
                return DevicePortRangesToScanDatabase.Instance.Cast<DevicePortRange>().Select(r => r.Connection + " " + r.StartAddress).ToArray();
            }
        }

        /// <summary>
        /// Returns the link handle of an IPv4 address, or null while the scanner has not linked it.
        /// </summary>
        static DeviceLinkHandle Link(string address)
        {
            return DeviceLinkDatabase.Instance.Get(new DeviceIPv4Port(address));
        }

        [Fact]
        public void ScanFindsTheLoggerOnceAndRemovingTheRangeDropsIt()
        {
            TestProgram.Start();
            Logger logger = Logger.Create(new[] { "TH", "TH" }, 2, 60);
            // A serial of its own lets Single pick out this device among those other tests add.
            logger.SerialNumber = "0000007001";
            using (TestProgram.StartLogger(logger, "127.0.0.1"))
            {
                DevicePortRangesToScanDatabase.Instance.Add(new DeviceIPPortRange("127.0.0.1"));
                try
                {
                    Assert.True(TestProgram.WaitFor(() => Link("127.0.0.1") != null, 30));
                    DeviceData data = DeviceDatabase.Instance.Devices.Cast<DeviceData>().Single(d => d.SerialNumber == "0000007001");
                    // A device that has just been found has no name yet.
                    Assert.Null(data.Name);
                    Assert.Equal(DeviceType.TV2a, data.Type);
                    Assert.Equal(data.ID, Link("127.0.0.1").DeviceData.ID);

                    // Another pass of the scanner leaves the linked port alone.
                    DeviceLink link = Link("127.0.0.1").DeviceLink;
                    DevicePortRangesToScanDatabase.Instance.Add(new DeviceIPPortRange("127.0.0.2"));
                    System.Threading.Thread.Sleep(5000);
                    Assert.Same(link, Link("127.0.0.1").DeviceLink);
                }
                finally
                {
                    DevicePortRangesToScanDatabase.Instance.Remove(new DeviceIPPortRange("127.0.0.1"));
                    DevicePortRangesToScanDatabase.Instance.Remove(new DeviceIPPortRange("127.0.0.2"));
                }
                // Once its range is removed, the link must go within the wait.
                Assert.True(TestProgram.WaitFor(() => Link("127.0.0.1") == null, 15));
            }
        }

        /// <summary>
        /// A logger that calls in is linked; removing it takes its link alone (DeviceLink is a
        /// ConfigurationElement, which equals any other link).
        /// </summary>
        [Fact]
        public void LoggerThatCallsInIsLinkedAndRemovingItLeavesTheOtherLinks()
        {
            Logger other;
            int other_id = TestProgram.LinkedLogger(out other);
            Logger logger = Logger.Create(new[] { "TH", "" }, 1, 60);
            logger.SerialNumber = "0000009876";
            // The program keeps the socket of a logger that called in until it shuts down.
            LoggerServer server = new LoggerServer(logger);
            // The logger connects to the program's listening port given by DeviceIPv4ServerPort.
            server.CallIn(TestProgram.CallInAddress, Properties.Settings.Default.DeviceIPv4ServerPort);
            // ToArray takes a snapshot of the links before searching, since the scanner may change
            // the collection meanwhile.
            System.Func<DeviceLink> called = () => DeviceLinkDatabase.Instance.DeviceLinks.ToArray().FirstOrDefault(l => l.DeviceData != null && l.DeviceData.SerialNumber == "0000009876");
            Assert.True(TestProgram.WaitFor(() => called() != null, 30));
            DeviceLink link = called();
            Assert.True(link.Unsolicited);
            DeviceLink other_link = DeviceLinkDatabase.Instance.Get(other_id).DeviceLink;
            // == and != compare references here, because ConfigurationElement overrides Equals but
            // not the operators. Other links stay distinct even though Equals would match any
            // link.
            DeviceLink[] others = DeviceLinkDatabase.Instance.DeviceLinks.ToArray().Where(l => l != link).ToArray();

            // Removing the device must take only this link, as the reference checks below confirm.
            DeviceDatabase.Instance.Remove(link.DeviceData.ID);
            System.Threading.Thread.Sleep(4000);    // a pass of the scanner's poll thread
            DeviceLink[] now = DeviceLinkDatabase.Instance.DeviceLinks.ToArray();
            Assert.DoesNotContain(now, l => l == link);
            Assert.All(others, l => Assert.Contains(now, n => n == l));
            Assert.Same(other_link, DeviceLinkDatabase.Instance.Get(other_id).DeviceLink);

            // When the logger closes its end, the program's reading of that socket ends too
            // instead of spinning.
            server.Dispose();
            // CPU time over the next 3 s must stay under 1.5 s, so a reading loop that keeps
            // returning on the closed socket makes the test fail.
            System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
            System.TimeSpan before = process.TotalProcessorTime;
            System.Threading.Thread.Sleep(3000);
            process.Refresh();
            Assert.InRange((process.TotalProcessorTime - before).TotalSeconds, 0, 1.5);
        }

        [Fact]
        public void RangeWithNoLoggerLeavesNoLink()
        {
            TestProgram.Start();
            DevicePortRangesToScanDatabase.Instance.Add(new DeviceIPPortRange("127.0.0.3"));
            try
            {
                System.Threading.Thread.Sleep(6000);
                Assert.Null(Link("127.0.0.3"));
            }
            finally
            {
                DevicePortRangesToScanDatabase.Instance.Remove(new DeviceIPPortRange("127.0.0.3"));
            }
        }

        [Fact]
        public void NamedDeviceAndRangesSurviveAReload()
        {
            TestProgram.Start();
            DeviceInfo info = new DeviceInfo { DeviceType = DeviceType.TV2a, SerialNumber = "0000007002", FirmwareVersion = "5.0.12" };
            DeviceData data = DeviceDatabase.Instance.Get(info) ?? DeviceDatabase.Instance.Add(info, new DeviceIPv4Port("127.0.0.9"));
            data.Name = "Freezer 7002";

            // A wildcard IP range and a serial range from COM3 to COM4; the probe lists each range
            // by its connection and start address.
            DevicePortRangesToScanDatabase.Instance.Add(new DeviceIPPortRange("127.0.1.*"));
            DevicePortRangesToScanDatabase.Instance.Add(new DeviceSerialPortRange("COM3", "COM4"));
            try
            {
                Assert.Equal("Freezer 7002", TestProgram.InFreshDomain<ReloadProbe, string>(p => p.NameOf("0000007002")));
                string[] ranges = TestProgram.InFreshDomain<ReloadProbe, string[]>(p => p.Ranges());
                Assert.Contains("IP 127.0.1.*", ranges);
                Assert.Contains("Serial COM3", ranges);

                // After removal, a fresh load must not find the serial.
                DeviceDatabase.Instance.Remove(data.ID);
                Assert.Equal("(missing)", TestProgram.InFreshDomain<ReloadProbe, string>(p => p.NameOf("0000007002")));
            }
            finally
            {
                DevicePortRangesToScanDatabase.Instance.Remove(new DeviceIPPortRange("127.0.1.*"));
                DevicePortRangesToScanDatabase.Instance.Remove(new DeviceSerialPortRange("COM3", "COM4"));
            }
        }
    }
}
