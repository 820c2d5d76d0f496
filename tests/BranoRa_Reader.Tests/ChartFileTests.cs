/*
 * Tests that a downloaded chart saved to a .txv file reads back with the same curves, colours,
 * values and vertical lines and a verified signature, and that another user name and key, or one
 * changed byte, fails verification. A second test checks that a locked axis limit ignores SetMax
 * and SetMin until it is unlocked. Both tests start from DownloadedChart, which links a test
 * logger through TestProgram and runs a full download into a new chart.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LoggerStandIn;
using Xunit;

namespace BranoRa.Tests
{
    /// <summary>
    /// Chart files, signatures and the chart's axis limits (jobs 10, 11 and 20).
    /// </summary>
    public class ChartFileTests
    {
        /// <summary>
        /// Every chart in these tests is built with the same constructor arguments, so saved and
        /// reopened charts differ only by what the file carries.
        /// </summary>
        static ChartData NewChart()
        {
            return new ChartData("test", 0, 0, 800, 600, true, ZedGraph.LegendPos.Bottom, Color.White);
        }

        /// <summary>
        /// Asks for device info, the sensor list and all data in one Execute call. A failed
        /// download shows up as action.Exception, which is asserted null so that no test runs on a
        /// half-filled chart.
        /// </summary>
        static ChartData DownloadedChart()
        {
            Logger logger;
            int id = TestProgram.LinkedLogger(out logger);
            ChartData chart = NewChart();
            BranoRaDownloadAction action = new BranoRaDownloadAction(id, chart);
            action.DownloadDeviceInfo = true;
            action.DownloadSensorInfoList = true;
            action.DownloadAllData = true;
            action.Execute();
            Assert.Null(action.Exception);
            return chart;
        }

        /// <summary>
        /// Flattens a curve into comparable strings: a value becomes its number to two decimals, so
        /// 21.456 becomes "21.46", and any other item becomes its type name and event time in
        /// ticks. The cast assumes every item that is not a value is a BranoRaAsynchronousEvent;
        /// any other item type throws InvalidCastException.
        /// </summary>
        static string[] Contents(Curve curve)
        {
            return curve.Cast<BranoRaItem>().Select(i => i is BranoRaValue ? ((BranoRaValue)i).Value.ToString("0.00") : i.GetType().Name + " " + ((BranoRaAsynchronousEvent)i).Time.Ticks).ToArray();
        }

        [Fact]
        public void SavedChartOpensWithTheSameCurvesColoursAndLinesAndItsSignatureChecked()
        {
            ChartData chart = DownloadedChart();
            // A GUID in the name keeps repeated or parallel runs from sharing a file, and the
            // finally block deletes it.
            string file = Path.Combine(Path.GetTempPath(), "branora-test-" + System.Guid.NewGuid() + ".txv");
            try
            {
                // The title is cleared before saving so that the empty-title case can be checked
                // after reading.
                chart.Title = "";
                txv.write(chart, file, "alice", "alice's key");
                // Another machine holds another signing key, and the file stays open for reading
                // elsewhere.
                using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = "XML_DSIG_RSA_KEY" }))
                {
                    // Setting PersistKeyInCsp to false before Clear deletes the named container
                    // from the key store, so the read cannot rely on a key pair the write may have
                    // left there.
                    key.PersistKeyInCsp = false;
                    key.Clear();
                }
                ChartData opened = NewChart();
                // The file is held open with read sharing during the read; an empty list from read
                // means no warnings.
                using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    Assert.Empty(txv.read(opened, file, "alice", "alice's key"));
                Assert.True(opened.IsFileSigned);
                Assert.True(opened.IsSignatureValid);
                // An untitled chart is saved with an empty title, which stays empty.
                Assert.Equal("", opened.Title);
                // Names and active and missing colours are compared as ordered sequences, which
                // also checks that the curve order survives the save.
                Assert.Equal(chart.Curves.Select(c => c.Name), opened.Curves.Select(c => c.Name));
                Assert.Equal(chart.Curves.Select(c => c.ActiveColor), opened.Curves.Select(c => c.ActiveColor));
                Assert.Equal(chart.Curves.Select(c => c.MissingColor), opened.Curves.Select(c => c.MissingColor));
                // The first two curves must have different colours, so a save that wrote one
                // colour for every curve would fail here.
                Assert.NotEqual(opened.Curves[0].ActiveColor, opened.Curves[1].ActiveColor);
                for (int i = 0; i < chart.CurveCount; i++)
                {
                    Assert.Equal(Contents(chart.Curves[i]), Contents(opened.Curves[i]));
                    Assert.Equal(chart.Curves[i].Labels.Select(l => l.Name + l.X), opened.Curves[i].Labels.Select(l => l.Name + l.X));
                }
                Assert.NotEmpty(opened.Curves[0].Labels);

                // Under another user's name and key the signature is not verified.
                ChartData other = NewChart();
                Assert.Contains("Signature mismatch.  Data integrity not verified!", txv.read(other, file, "bob", "bob's key"));
                Assert.False(other.IsSignatureValid);

                // A file changed on disk is not verified either.
                byte[] bytes = File.ReadAllBytes(file);
                // XOR with 0x55 flips four bits of the middle byte, so the file always really
                // changes.
                bytes[bytes.Length / 2] ^= 0x55;
                File.WriteAllBytes(file, bytes);
                bool refused;
                // Either a returned warning or an exception counts as a refusal, because a
                // corrupted file may fail to parse before its signature is checked.
                try { refused = txv.read(NewChart(), file, "alice", "alice's key").Count > 0; }
                catch (System.Exception) { refused = true; }
                Assert.True(refused);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LockedAxisLimitHoldsUntilUnlocked()
        {
            ChartData chart = DownloadedChart();
            DeviceChannelType temperature = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;

            // Locks both temperature limits; the next checks expect the lock to also turn off auto
            // scaling of the maximum.
            chart.LockMax(temperature, 40);
            chart.LockMin(temperature, -10);
            Assert.True(chart.IsMaxLocked(temperature));
            Assert.False(chart.GetMaxAuto(temperature));
            // These SetMax and SetMin calls and the Redraw must all leave the locked 40 and -10 in
            // place.
            chart.SetMax(temperature, 25);
            chart.SetMin(temperature, 5);
            chart.Redraw(true);
            Assert.Equal(40, chart.GetMax(temperature));
            Assert.Equal(-10, chart.GetMin(temperature));

            // The humidity axis is not held by the temperature lock.
            chart.SetMax(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY, 70);
            Assert.Equal(70, chart.GetMax(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY));

            // After UnlockMax, SetMax takes effect again. The minimum stays locked at -10 even
            // after auto scaling of the maximum is turned back on.
            chart.UnlockMax(temperature);
            chart.SetMax(temperature, 25);
            Assert.Equal(25, chart.GetMax(temperature));
            chart.SetMaxAuto(temperature, true);
            Assert.True(chart.GetMaxAuto(temperature));
            Assert.Equal(-10, chart.GetMin(temperature));
        }
    }
}
